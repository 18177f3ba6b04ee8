/*
 * Wraps a failed REST call as an exception, reducing the RestSharp response and the optional
 * parsed API body to one BasicResponse for callers to read.
 */
using System;
using Int.BELTALIA.SiteManagement.Client.models;
using RestSharp;

namespace Int.BELTALIA.SiteManagement.Client {
	[Serializable]
	public class DealerManagementException : Exception {
		public BasicResponse ApiResponse { get; private set; }
		public IRestResponse RestResponse { get; private set; }


		public DealerManagementException(string message) : base(message) {
		}

		public DealerManagementException(string message, Exception e) : base(message, e) {
		}

		/// <summary>
		/// The inner exception is the response's transport error, or null when no response is
		/// given.
		/// </summary>
		public DealerManagementException(string message, IRestResponse response, ApiBaseResponse responseData) : base(message, response == null ? null : response.ErrorException) {
			// With no response, both properties stay null.
			if (response == null)
				return;
			RestResponse = response;
			// The status is taken first from a nonzero API body code, then from a nonzero HTTP
			// status with the raw content as its text, and otherwise from the transport error
			// message.
			if (responseData != null && responseData.status_code != 0) {
				ApiResponse = new BasicResponse {status_code = responseData.status_code, status_text = responseData.status_text, data = message};
			} else if (response.StatusCode != 0) {
				ApiResponse = new BasicResponse {status_code = response.StatusCode, status_text = response.Content, data = message};
			} else {
				if (response.ErrorException != null) {
					ApiResponse = new BasicResponse {status_text = response.ErrorMessage, data = response.ErrorMessage};
				} else {
					ApiResponse = new BasicResponse {status_text = "unexpected error", data = response.ErrorMessage};
				}
			}
		}
	}
}
