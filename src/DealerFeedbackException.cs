/*
 * Defines a separate exception type whose constructors pass their arguments unchanged to
 * DealerManagementException, so callers can catch feedback failures on their own.
 */
using System;
using RestSharp;

namespace Int.BELTALIA.SiteManagement.Client {
	
	[Serializable]
	public class DealerFeedbackException : DealerManagementException {
		public DealerFeedbackException(string message) : base(message) {
		}
		
		public DealerFeedbackException(string message, Exception e) : base(message, e) {
		}
		/// <summary>
		/// The base constructor fills in the response properties.
		/// </summary>
		public DealerFeedbackException(string message, IRestResponse response, models.ApiBaseResponse responseData) : base(message, response, responseData) {
			
		}
	}
}
