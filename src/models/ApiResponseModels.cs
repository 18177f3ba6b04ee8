using System.Collections.Generic;


namespace Int.BELTALIA.SiteManagement.Client.models
{


    /// <summary>
    /// api basic response
    /// </summary>
    public class BasicResponse : ApiBaseResponse<string>
    {
    }
    
    /// <summary>
    /// This response is not wrapped in ApiBaseResponse, so it carries no status fields and data is
    /// the list itself.
    /// </summary>
    public class AvailableSoftwareResponse
    {
        public List<DealerSoftwareUpdateResultItem> data { get; set; }
    }

    /// <summary>
    /// post create dealer company response
    /// </summary>
    public class DealerCreateResponse : ApiBaseResponse<DealerInstallationIdModel>
    {
    }

    /// <summary>
    /// response from api get dealer 
    /// </summary>
    public class DealerResponseData
    {
        /// <summary>
        /// the list of dealers for this API key
        /// </summary>
        public List<DealerModel> items { get; set; }
    }

    /// <summary>
    /// api get response object
    /// </summary>
    public class DealerGetResponse : ApiBaseResponse<DealerResponseData>
    {
    }
}
