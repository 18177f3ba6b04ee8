using Int.BELTALIA.SiteManagement.Client.models;
using System;
using System.Threading.Tasks;
using RestSharp;
using Newtonsoft.Json;

namespace Int.BELTALIA.SiteManagement.Client
{
    /// <summary>
    /// Public contract for talking to the central management service. Most calls return the raw
    /// REST response, so callers must check the status and error details themselves rather than
    /// rely on an exception. The dealer identifier is passed explicitly to each dealer-scoped call.
    /// AccessToken is settable, so whatever performs the dealer login is expected to assign it
    /// before authenticated calls are made. GetDealerInstallationInfoAsync and
    /// UpdateOrCreateNewDealerInstallation are the exceptions that return models directly.
    /// DealerIdentityValidated and DealerInstallationInfo expose session state without any request.
    /// Feedback is a two-step exchange: InitiateFeedbackAsync yields the details for the media
    /// upload, and FinalizeFeedbackAsync then closes that feedback by its identifier.
    /// </summary>
    public interface ISiteManagementClient
    {
        /// <summary>
        /// Access token granted upon dealer login.
        /// </summary>
        string AccessToken { get; set; }

        /// <summary>
        /// Create a new installation for the preconfigured dealer.
        /// </summary>
        /// <param name="payload">Dealer installation creation</param>
        Task<IRestResponse<DealerCreateResponse>> CreateDealerCompanyAsync(DealerCreateModel payload);

        /// <summary>
        /// Update the dealer company information.
        /// </summary>
        /// <param name="dealerId">Dealer identifier</param>
        /// <param name="payload">Dealer installation information update</param>
        Task<IRestResponse<BasicResponse>> UpdateDealerCompanyAsync(string dealerId, DealerUpdateModel payload);

        /// <summary>
        /// Delete the association between a dealer account and a cloud installation id.
        /// </summary>
        /// <param name="dealerId">Dealer identifier</param>
        Task<IRestResponse<BasicResponse>> DeleteDealerCompanyAssociationAsync(string dealerId);

        /// <summary>
        /// Get the dealer installations.
        /// </summary>
        Task<IRestResponse<DealerGetResponse>> GetDealerInstallationsAsync();

        /// <summary>
        /// Join a Dealer Management session.
        /// </summary>
        /// <param name="dealerId">Dealer identifier</param>
        /// <param name="approvalToken">Approval token displayed after installing dealer details</param>
        Task<IRestResponse<BasicResponse>> JoinDealerWithApprovalTokenAsync(string dealerId, string approvalToken);

        /// <summary>
        /// Obtain a dealer approval token as displayed after installing dealer details.
        /// </summary>
        /// <param name="dealerId">Dealer identifier</param>
        Task<IRestResponse<DealerCreateResponse>> ObtainDealerApprovalTokenAsync(string dealerId);

        /// <summary>
        /// Generate a feedback initiation response of an accessible media upload.
        /// </summary>
        /// <param name="dealerId">Dealer identifier</param>
        /// <param name="payload">Filter request</param>
        Task<IRestResponse<FeedbackInitiateResponse>> InitiateFeedbackAsync(string dealerId, ApplicationMarketInfo payload);

        /// <summary>
        /// Finalize or close a feedback event.
        /// </summary>
        /// <param name="dealerId">Dealer identifier</param>
        /// <param name="feedbackId">Feedback identifier</param>
        /// <param name="payload">Feedback media information</param>
        Task<IRestResponse<BasicResponse>> FinalizeFeedbackAsync(string dealerId, string feedbackId, DealerFeedbackFinalizeModel payload);

        /// <summary>
        /// Makes a request to obtain any available software updates to the installed applications.
        /// </summary>
        /// <param name="filter">Contains all applications installed that should be checked</param>
        Task<IRestResponse<AvailableSoftwareResponse>> GetAvailableSoftwareUpdates(ApplicationMarketInfo filter);

        /// <summary>
        /// Get the installed dealer from the local data store for this session.
        /// </summary>
        Task<DealerModel> GetDealerInstallationInfoAsync();

        /// <summary>
        /// Obtain various status codes of dealer configuration
        /// </summary>
        bool DealerIdentityValidated { get; }

        /// <summary>
        /// Get the released dealer info for this session
        /// </summary>
        DealerInstallationIdModel DealerInstallationInfo { get; }

        /// <summary>
        /// Update or create a new dealer cloud installation Id. May be blocking due to redirect Uri setting.
        /// </summary>
        /// <param name="dealerCreateData">Dealer installation creation</param>
        Task<DealerInstallationIdValidationModel> UpdateOrCreateNewDealerInstallation(DealerCreateModel dealerCreateData);
    }
}
