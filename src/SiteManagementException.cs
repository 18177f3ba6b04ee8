using System;
using RestSharp;

namespace Int.BELTALIA.SiteManagement.Client
{
    /// <summary>
    /// <para>Wraps exceptions thrown whe calling Site Management.</para>
    /// 
    /// <para>If errors does occur during a call, the HTTP status code
    /// and body can be gotten using the RestResponse property defined here.</para>
    /// </summary>
    [Serializable]
    public class SiteManagementException : Exception
    {
        /// <summary>
        /// Create exception without the inner exception. 
        /// </summary>
        /// <param name="message">The message.</param>
        public SiteManagementException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Create exception with inner exception.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public SiteManagementException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Keeps the failed response in place of an inner exception, so InnerException stays null
        /// here.
        /// </summary>
        public SiteManagementException(string message, IRestResponse restResponse)
            : base(message)
        {
            RestResponse = restResponse;
        }

        /// <summary>
        /// Null unless the exception was built with a response, so check it before reading the
        /// status code or body.
        /// </summary>
        public IRestResponse RestResponse { get; }
    }
}
