/*
 * Supplies the installer callbacks for an OktaAuthentication sign-in. It returns a browser and a
 * configuration built from DLS_* environment variables, and it stores the login result in that
 * configuration. After the login result is stored, GetSiteManagementClient builds a dealer-service
 * client from the access token and keeps it. EnterSiteInfo and TryLoadDealerSiteInfo both use that
 * client.
 */
using IdentityModel.OidcClient.Browser;
using Int.BELTALIA.SiteManagement.Client;
using Int.BELTALIA.SiteManagement.Client.models;
using System;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// The installer's side that OktaAuthentication is handed, on the DLS_* settings.
    /// </summary>
    public class ExampleHost : IAwsIntegrationHelper
    {
        private readonly string dealerName;
        private readonly SimpleBrowser browser = new SimpleBrowser(8610, 8619);
        /// <summary>
        /// Both OIDC properties read DLS_OIDC_AUTHORITY. Any variable that is not set leaves its
        /// property null, because GetEnvironmentVariable returns null in that case.
        /// </summary>
        private readonly AWSIntegrationConfig config = new AWSIntegrationConfig
        {
            OidcAuthority = Environment.GetEnvironmentVariable("DLS_OIDC_AUTHORITY"),
            OidcDiscoverEndpoint = Environment.GetEnvironmentVariable("DLS_OIDC_AUTHORITY"),
            OidcClientId = Environment.GetEnvironmentVariable("DLS_OIDC_CLIENT_ID"),
            RegionalApiEndpoint = Environment.GetEnvironmentVariable("DLS_API_ENDPOINT"),
            BucketName = Environment.GetEnvironmentVariable("DLS_BUCKET"),
            RoleARN = Environment.GetEnvironmentVariable("DLS_ROLE_ARN")
        };
        private SiteManagementClient siteManagementClient;

        public ExampleHost(string dealerName)
        {
            this.dealerName = dealerName;
        }

        /// <summary>
        /// What the last EnterSiteInfo registered.
        /// </summary>
        public DealerInstallationIdValidationModel Registration { get; private set; }

        public IBrowser GetBrowser() { return browser; }

        public string GetRedirectUri() { return browser.RedirectUri; }

        public AWSIntegrationConfig GetConfig() { return config; }

        public void SetLoginResult(SigninResult loginResult) { config.LoginResult = loginResult; }

        public ApplicationMarketInfo GetApplicationMarketInfo() { return new ApplicationMarketInfo { market = "flash" }; }

        /// <summary>
        /// SetLoginResult must run first: while config.LoginResult is null, reading AccessToken
        /// throws NullReferenceException. The client takes the token that is current at the first
        /// call, and every later call returns that same client.
        /// </summary>
        public SiteManagementClient GetSiteManagementClient()
        {
            if (siteManagementClient == null)
                siteManagementClient = new SiteManagementClient(config.RegionalApiEndpoint, config.LoginResult.AccessToken, new DealerInstallationIdModel());
            return siteManagementClient;
        }

        public Task<DealerModel> TryLoadDealerSiteInfo()
        {
            return GetSiteManagementClient().GetDealerInstallationInfoAsync();
        }

        /// <summary>
        /// Creates or updates the dealer named in the constructor and keeps the reply in
        /// Registration. It returns true whenever the call completes; a failed call surfaces as an
        /// exception, not as false.
        /// </summary>
        public async Task<bool> EnterSiteInfo()
        {
            Registration = await GetSiteManagementClient().UpdateOrCreateNewDealerInstallation(new DealerCreateModel { dealer_name = dealerName });
            return true;
        }
    }
}
