/*
 * Wraps the site-management REST API for dealer installations around one RestSharp client. Each
 * endpoint method builds a RestRequest and sends it through ExecuteAsync, which adds the bearer
 * token and JSON headers and, while ThrowExceptions is on, turns non-200 results into
 * SiteManagementException. GetDealerInstallationInfoAsync and UpdateOrCreateNewDealerInstallation
 * build on those calls and need the DealerInstallationIdModel given to the constructor.
 * UpdateOrCreateNewDealerInstallation writes a newly created dealer id and token back into that
 * model and sets DealerIdentityValidated.
 */
using Int.BELTALIA.SiteManagement.Client.models;
using RestSharp;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Int.BELTALIA.SiteManagement.Client
{
    public class SiteManagementClient : ISiteManagementClient
    {
        private readonly IRestClient restClient;

        /// <summary>
        /// Runs once, before the type is first used, and sets TLS 1.2 on ServicePointManager for
        /// the whole process, not just for this client.
        /// </summary>
        static SiteManagementClient()
        {
            // we are getting tls error without this
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// An empty token still produces an "Authorization: Bearer " header on every request.
        /// </summary>
        public SiteManagementClient(string baseUrl)
            : this(new RestClient(baseUrl), string.Empty)
        {
            restClient.ThrowOnAnyError = true;
        }

        public SiteManagementClient(string baseUrl, string accessToken)
            : this(new RestClient(baseUrl), accessToken)
        {
            restClient.ThrowOnAnyError = true;
        }

        /// <summary>
        /// Unlike the two string-URL constructors above, this one does not set ThrowOnAnyError on
        /// the RestClient it creates.
        /// </summary>
        public SiteManagementClient(string baseUrl, string accessToken, DealerInstallationIdModel dealerInstallationInfo)
            : this(new RestClient(baseUrl), accessToken, dealerInstallationInfo)
        {
        }

        /// <summary>
        /// Uses the given IRestClient as it is; the headers and timeout are applied on each call in
        /// ExecuteAsync.
        /// </summary>
        public SiteManagementClient(IRestClient restClient, string accessToken)
        {
            this.restClient = restClient;
            this.AccessToken = accessToken;
        }

        public SiteManagementClient(IRestClient restClient, string accessToken, DealerInstallationIdModel dealerInstallationInfo)
            : this(restClient, accessToken)
        {
            this.DealerInstallationInfo = dealerInstallationInfo;
        }

        public string AccessToken { get; set; }

        /// <summary>
        /// Off unless set, and read only by ExecuteAsync. UpdateOrCreateNewDealerInstallation turns
        /// it off and leaves it off.
        /// </summary>
        public bool ThrowExceptions { get; set; }

        /// <summary>
        /// Shared with the caller: UpdateOrCreateNewDealerInstallation changes dealer_id and
        /// dealer_approve_token on this same object.
        /// </summary>
        public DealerInstallationIdModel DealerInstallationInfo { get; private set; }

        /// <summary>
        /// Set to true only inside UpdateOrCreateNewDealerInstallation and never reset.
        /// </summary>
        public bool DealerIdentityValidated { get; private set; }

        /// <summary>
        /// Timeout.Infinite means no timeout. The headers are added to the request itself, so reusing a
        /// request object would add them twice.
        /// </summary>
        private async Task<IRestResponse<T>> ExecuteAsync<T>(RestRequest request)
        {
            // The timeout is set on the shared client on every call, so it covers every request
            // the client sends.
            restClient.Timeout = Timeout.Infinite;
            request.AddHeader("Authorization", "Bearer " + AccessToken);
            request.AddHeader("accept", "application/json");
            // Only POST and PUT get a JSON content type, since only those requests carry a body
            // here.
            if (RestSharp.Method.POST == request.Method || RestSharp.Method.PUT == request.Method)
            {
                request.AddHeader("Content-Type", "application/json");
            }
            
            var response = await restClient.ExecuteAsync<T>(request);

            if (ThrowExceptions)
            {
                // Only a completed transfer with status 200 counts as success; for example, a 201
                // or 204 reply throws while ThrowExceptions is on.
                if (response.ResponseStatus != ResponseStatus.Completed || response.StatusCode != HttpStatusCode.OK)
                {
                    throw new SiteManagementException("ExecuteAsync failed in SiteManagementClient", response);
                }
            }
            // With ThrowExceptions off, failures come back inside the response, for the caller to
            // check through IsSuccessful.
            return response;
        }

        public async Task<IRestResponse<DealerGetResponse>> GetDealerInstallationsAsync()
        {
            // Lists every dealer visible to the access token; GetDealerInstallationInfoAsync
            // filters this list locally.
            var request = new RestRequest("dealers", Method.GET);
            var response = await ExecuteAsync<DealerGetResponse>(request);
            return response;
        }

        public async Task<IRestResponse<DealerCreateResponse>> CreateDealerCompanyAsync(DealerCreateModel payload)
        {
            var request = new RestRequest("dealers", Method.POST);
            request.AddJsonBody(payload);
            var response = await ExecuteAsync<DealerCreateResponse>(request);
            return response;
        }

        public async Task<IRestResponse<BasicResponse>> UpdateDealerCompanyAsync(string dealerId, DealerUpdateModel payload)
        {
            var request = new RestRequest("dealers/" + dealerId, Method.PUT);
            request.AddJsonBody(payload);
            var response = await ExecuteAsync<BasicResponse>(request);
            return response;
        }

        public async Task<IRestResponse<BasicResponse>> DeleteDealerCompanyAssociationAsync(string dealerId)
        {
            var request = new RestRequest($"dealers/{dealerId}/user", Method.DELETE);
            var response = await ExecuteAsync<BasicResponse>(request);
            return response;
        }
        public async Task<IRestResponse<DealerCreateResponse>> ObtainDealerApprovalTokenAsync(string dealerId)
        {
            // Reuses DealerCreateResponse, so the token arrives in data.dealer_approve_token.
            var request = new RestRequest("/dealers/" + dealerId + "/dealer-approve-token", Method.GET);
            var response = await ExecuteAsync<DealerCreateResponse>(request);
            return response;
        }

        public async Task<IRestResponse<BasicResponse>> JoinDealerWithApprovalTokenAsync(string dealerId, string approvalToken)
        {
            var request = new RestRequest("/dealers/" + dealerId + "/user", Method.POST);
            request.AddJsonBody(new DealerRequestToJoinModel { dealer_approve_token = approvalToken });
            var response = await ExecuteAsync<BasicResponse>(request);
            return response;
        }

        public async Task<IRestResponse<FeedbackInitiateResponse>> InitiateFeedbackAsync(string dealerId, ApplicationMarketInfo payload)
        {
            var request = new RestRequest($"dealers/{dealerId}/feedback", Method.POST);
            request.AddJsonBody(payload);
            var response = await ExecuteAsync<FeedbackInitiateResponse>(request);
            return response;
        }

        public async Task<IRestResponse<BasicResponse>> FinalizeFeedbackAsync(string dealerInstallationId, string feedbackId, DealerFeedbackFinalizeModel payload)
        {
            var request = new RestRequest($"dealers/{dealerInstallationId}/feedback/{feedbackId}", Method.PUT);
            request.AddJsonBody(payload);
            var response = await ExecuteAsync<BasicResponse>(request);
            return response;
        }

        #region experimental filter update

        public async Task<IRestResponse<AvailableSoftwareResponse>> GetAvailableSoftwareUpdates(ApplicationMarketInfo filter)
        {
            // Checked before any request is built: a null filter or a blank market throws
            // SiteManagementException without contacting the API.
            if (filter == null || string.IsNullOrWhiteSpace(filter.market))
            {
                throw new SiteManagementException("required filter property 'market' is not specified");
            }

            var request = new RestRequest("dealers/software-updates/dls", Method.POST);
            request.AddJsonBody(filter);
            var response = await ExecuteAsync<AvailableSoftwareResponse>(request);
            return response;
        }
        #endregion

        /// <summary>
        /// Returns null without a request when the stored dealer_id is blank. It also returns null
        /// when the listing succeeds but no item has that id. It throws if no dealer info was
        /// supplied or if the listing fails.
        /// </summary>
        public async Task<DealerModel> GetDealerInstallationInfoAsync()
        {
            // try to get dealer id info
            if (DealerInstallationInfo == null)
                throw new DealerManagementException("DealerIdentity was not supplied in constructor");

            if (string.IsNullOrWhiteSpace(DealerInstallationInfo.dealer_id))
                return null;

            var response = await GetDealerInstallationsAsync();

#pragma warning disable RCS1216 // this is necessary since we want to know the result of the resulting call to isSuccessful()
            if (response.IsSuccessful && response.Data.data != null && response.Data.data.items != null)
            {
                // Uses an ordinal, case-sensitive match on dealer_id, and the first match wins if
                // the list holds duplicates.
                var dealerInfoOnFileOnCloud = response.Data.data.items.FirstOrDefault(i => string.Equals(i.dealer_id, DealerInstallationInfo.dealer_id));
#pragma warning restore RCS1216 
                return dealerInfoOnFileOnCloud;
            }
            throw new DealerManagementException("GetDealerInstallationInfoAsync failed", response, response.Data);
        }

        /// <summary>
        /// Three paths. With no stored dealer_id, it creates a dealer, stores the returned id and
        /// token, and reports new_token_needed true. With a stored id this token cannot see, it
        /// joins with the stored approval token, or on a 404 in the response body clears the id and
        /// takes the create path. With a listed id, it updates the details and fetches a fresh
        /// approval token, reporting new_token_needed false.
        /// </summary>
        public async Task<DealerInstallationIdValidationModel> UpdateOrCreateNewDealerInstallation(DealerCreateModel dealerCreateData)
        {
            if (DealerInstallationInfo == null)
                throw new DealerManagementException("DealerIdentity was not supplied in constructor");

            // Makes the create, join, update and token calls return failed responses, so this
            // method can branch on IsSuccessful instead of catching SiteManagementException.
            ThrowExceptions = false;

            if (string.IsNullOrWhiteSpace(DealerInstallationInfo.dealer_id))
            {
                var response = await CreateDealerCompanyAsync(dealerCreateData);
                if (response.IsSuccessful && response.Data != null)
                {
                    DealerIdentityValidated = true;
                    // don't seem to need dealer_approve_token
                    DealerInstallationInfo.DealerInstallationID = response.Data.data.dealer_id;
                    DealerInstallationInfo.NewUserApproveToken = response.Data.data.NewUserApproveToken;
                    return new DealerInstallationIdValidationModel { dealer_id = response.Data.data.dealer_id, dealer_approve_token = response.Data.data.dealer_approve_token, new_token_needed = true };
                }
                throw new DealerManagementException("UpdateOrCreateNewDealerIdentity failed at CreateDealerCompanyAsync", response, response.Data);
            }

            // we were provided an installation id let's see if it exists or use the token to add ourselves to the dealer

            var dealerInfoOnFileOnCloud = await GetDealerInstallationInfoAsync();

            // Taken when the stored id is not among the dealers returned for this token.
            if (dealerInfoOnFileOnCloud == null || DealerInstallationInfo.dealer_id != dealerInfoOnFileOnCloud.dealer_id)
            {
                // we don't have any info on file so try to add this person to the dealer account
                if (string.IsNullOrWhiteSpace(DealerInstallationInfo.dealer_approve_token))
                {
                    throw new DealerManagementException("New user cannot join the dealer without a valid token");
                }

                // try to join dealer
                var joinResult = await JoinDealerWithApprovalTokenAsync(DealerInstallationInfo.dealer_id, DealerInstallationInfo.dealer_approve_token);

                if (joinResult.IsSuccessful)
                {
                    DealerIdentityValidated = true;
                    return new DealerInstallationIdValidationModel { dealer_id = DealerInstallationInfo.dealer_id, dealer_approve_token = DealerInstallationInfo.dealer_approve_token, new_token_needed = true };
                }
                else if (joinResult.Data != null && HttpStatusCode.NotFound == joinResult.Data.status_code)
                {
                    // try to create new installation
                    DealerInstallationInfo.dealer_id = string.Empty;
                    // Clearing dealer_id first sends the recursive call down the create path,
                    // which either returns or throws, so the recursion goes at most one level
                    // deep.
                    return await UpdateOrCreateNewDealerInstallation(dealerCreateData);
                }
                else
                {
                    throw new DealerManagementException("UpdateOrCreateNewDealerIdentity failed at JoinDealerWithApprovalTokenAsync", joinResult, joinResult.Data);
                }
            }

            // Reached when the stored id is among the listed dealers. The update that follows
            // sends only the four DealerBaseModel fields of dealerCreateData, so user_alias is not
            // sent.
            DealerIdentityValidated = true;
            // valid existing installation get/refresh installation approve token
            var updateResponse = await UpdateDealerCompanyAsync(DealerInstallationInfo.dealer_id, new DealerUpdateModel(dealerCreateData));
            if (!updateResponse.IsSuccessful)
            {
                throw new DealerManagementException("UpdateOrCreateNewDealerIdentity failed at UpdateDealerCompanyAsync", updateResponse, updateResponse.Data);
            }

            var approvalTokenResponse = await ObtainDealerApprovalTokenAsync(DealerInstallationInfo.dealer_id);
            if (!approvalTokenResponse.IsSuccessful)
            {
                throw new DealerManagementException("UpdateOrCreateNewDealerIdentity failed at ObtainDealerApprovalTokenAsync", approvalTokenResponse, approvalTokenResponse.Data);
            }
            // The fresh token is returned but, unlike on the create path, not stored in
            // DealerInstallationInfo.
            return new DealerInstallationIdValidationModel { dealer_id = DealerInstallationInfo.dealer_id, dealer_approve_token = approvalTokenResponse.Data.data.dealer_approve_token, new_token_needed = false };
        }
    }
}
