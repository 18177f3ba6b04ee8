using System.Net;

namespace Int.BELTALIA.SiteManagement.Client.models
{
    /// <summary>
    /// used to provide generic response properties
    /// </summary>
    public abstract class ApiBaseResponse
    {
        /// <summary>
        /// http status code returned from the api
        /// </summary>
        public HttpStatusCode status_code { get; set; }
        /// <summary>
        /// http status reason text
        /// </summary>
        public string status_text { get; set; }
    }

    

    /// <summary>
    /// wrap the basic response in a generic wrapper
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ApiBaseResponse<T> : ApiBaseResponse
    {
        /// <summary>
        /// data property that holds the api's response data
        /// </summary>
        public T data { get; set; }
    }
}
