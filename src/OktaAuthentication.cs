/*
 * Signs a user in through OpenID Connect and trades the identity token for temporary AWS
 * credentials. SignIn first tries the stored refresh token and falls back to an interactive
 * browser login; the outcome is copied into one SigninResult that is also handed to the helper and
 * SessionCredentials. AssumeRole then calls STS AssumeRoleWithWebIdentity with that token and
 * stores the returned keys and expiry in SessionCredentials, where the S3 code picks them up.
 * IsLoginRequired combines both steps to decide whether the user must sign in again.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.SecurityToken.Model;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Amazon.SecurityToken;
using Int.BELTALIA.SiteManagement.Client;

namespace Int.BELTALIA.SiteManagement.Client
{
    public class OktaAuthentication : IOktaAuthentication
    {

        private AWSIntegrationConfig _params;
        private IAwsIntegrationHelper _helper;

        static OktaAuthentication()
        {
            // Applies process-wide to ServicePointManager connections, once, before any instance
            // is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public OktaAuthentication(IAwsIntegrationHelper helper)
        {
            if (helper == null) throw new SiteManagementException("uiProvider cannot be null");

            _helper = helper;
            _params = helper.GetConfig();
        }

        public IAwsIntegrationHelper Helper {
            get { return _helper; }
        }

        public SigninResult CurrentLoginResult { get; private set; }

        internal async Task<SigninResult> SignIn(OidcClient oidcClient)
        {

            // Starting result in order: the session-wide result, then the config's stored result,
            // then an empty one; the same object is updated below.
            if (CurrentLoginResult == null)
                CurrentLoginResult = SessionCredentials.LoginResult ?? ((_helper.GetConfig() == null) ? new SigninResult() : _helper.GetConfig().LoginResult ?? new SigninResult());
            var previousRefreshToken = CurrentLoginResult.RefreshToken;

            if (!string.IsNullOrWhiteSpace(previousRefreshToken))
            {
                RefreshTokenResult refreshResult = null;
                // A thrown refresh marks the result as failed so the interactive login below runs.
                try { refreshResult = await oidcClient.RefreshTokenAsync(previousRefreshToken); } catch (Exception) { CurrentLoginResult.IsError = true; }
                if (refreshResult != null)
                {
                    CurrentLoginResult.Error = refreshResult.Error;
                    CurrentLoginResult.ErrorDescription = refreshResult.ErrorDescription;
                    CurrentLoginResult.IsError = refreshResult.IsError;
                    CurrentLoginResult.AccessToken = refreshResult.AccessToken;
                    CurrentLoginResult.RefreshToken = refreshResult.RefreshToken;
                    CurrentLoginResult.IdentityToken = refreshResult.IdentityToken;
                    // If the refresh returns no new refresh token, the check below also falls
                    // through to interactive login. UserSub and UserName keep their earlier
                    // values.
                    previousRefreshToken = refreshResult.RefreshToken;
                }
            }

            if (string.IsNullOrWhiteSpace(previousRefreshToken) || CurrentLoginResult.IsError)
            {
                var request = new LoginRequest();
                LoginResult loginResult=null;
                try {
                    // Opens the browser supplied by the helper; exceptions are recorded on the
                    // result instead of propagating.
                    loginResult = await oidcClient.LoginAsync(request);
                } catch (Exception e) {
                    CurrentLoginResult.Error = e.Message;
                    CurrentLoginResult.ErrorDescription = e.InnerException != null ? e.InnerException.Message : string.Empty;
                    CurrentLoginResult.IsError = true;
                }

                if (loginResult != null)
                {
                    CurrentLoginResult.Error = loginResult.Error;
                    CurrentLoginResult.ErrorDescription = loginResult.ErrorDescription;
                    CurrentLoginResult.IsError = loginResult.IsError;
                    CurrentLoginResult.AccessToken = loginResult.AccessToken;
                    CurrentLoginResult.RefreshToken = loginResult.RefreshToken;
                    CurrentLoginResult.IdentityToken = loginResult.IdentityToken;
                    if (loginResult.User != null)
                    {
                        // The sub claim becomes the STS role session name in AssumeRole.
                        CurrentLoginResult.UserSub = loginResult.User.FindFirst("sub").Value;
                        CurrentLoginResult.UserName = loginResult.User.Identity == null ? null : loginResult.User.Identity.Name;
                    }
                }
            }

            // Both hold the same object, so later changes to CurrentLoginResult are visible
            // through them too.
            _helper.SetLoginResult(CurrentLoginResult);
            SessionCredentials.LoginResult = CurrentLoginResult;
            return CurrentLoginResult;
        }

        public async Task<SigninResult> SignIn()
        {
            var gui = _helper.GetBrowser();

            // Scope includes offline_access, which requests the refresh token the next SignIn
            // tries first; FilterClaims false keeps every claim, including sub.
            var options = new OidcClientOptions
            {
                Authority = _params.OidcAuthority,
                ClientId = _params.OidcClientId,
                RedirectUri = _helper.GetRedirectUri(),
                Scope = "openid email profile offline_access",
                FilterClaims = false,
                Browser = gui,
                IdentityTokenValidator = new JwtHandlerIdentityTokenValidator(),
                RefreshTokenInnerHttpHandler = new HttpClientHandler()
            };

            // Allows discovered endpoints under this base address besides the authority itself.
            options.Policy.Discovery.AdditionalEndpointBaseAddresses.Add(_params.OidcDiscoverEndpoint);

            var oidcClient = new OidcClient(options);
            var loginResult = await this.SignIn(oidcClient);
            return loginResult;

        }

        /// <summary>
        /// No credentials means login is required; unexpired credentials mean it is not. Expired
        /// ones trigger SignIn and AssumeRole here, which may open the browser, and a null role or
        /// any exception means login is required.
        /// </summary>
        public async Task<bool> IsLoginRequired()
        {
            var result = false;
            if (!SessionCredentials.HasCredentials) { result = true; }
            else
                if (!SessionCredentials.HasCredentialsExpried) { result = false; }
            else
            {
                try
                {
                    await this.SignIn();
                    var role = await this.AssumeRole();
                    result = role == null;
                }
                catch {
                    result = true;
                }
            }
            return result;
        }

        public async Task<AssumeRoleWithWebIdentityResponse> AssumeRole()
        {

            if (CurrentLoginResult == null) throw new SiteManagementException("SignIn should be called before calling AssumeRole");
            // A failed sign-in yields null rather than an exception.
            if (CurrentLoginResult.IsError) return null;
            AssumeRoleWithWebIdentityResponse response = null;
            try
            {
                // Sets the SDK-wide default region as well as this client's region.
                AWSConfigs.RegionEndpoint = _params.AwsRegion;
                // Anonymous credentials suffice because the call is authenticated by the web
                // identity token.
                using (var serviceClient = new AmazonSecurityTokenServiceClient(new AnonymousAWSCredentials(), _params.AwsRegion))
                    response = await this.AssumeRole(serviceClient);
            }
            catch (InvalidIdentityTokenException e)
            {
                // A rejected token is written to the console and reported as a null response.
                Console.WriteLine(e.Message);

            }
            return response;
        }

        internal async Task<AssumeRoleWithWebIdentityResponse> AssumeRole(AmazonSecurityTokenServiceClient serviceClient)
        {

            var response = await serviceClient.AssumeRoleWithWebIdentityAsync(new AssumeRoleWithWebIdentityRequest
            {
                DurationSeconds = _params.SessionLifetime,
                RoleSessionName = CurrentLoginResult.UserSub,
                RoleArn = _params.RoleARN,
                WebIdentityToken = CurrentLoginResult.IdentityToken
            });

            if (response != null)
            {
                // Stored statically so any AmazonS3Client built later from SessionCredentials uses
                // these keys; Expiration drives HasCredentialsExpried.
                SessionCredentials.Credentials = new SessionAWSCredentials(response.Credentials.AccessKeyId,
                    response.Credentials.SecretAccessKey, response.Credentials.SessionToken);
                SessionCredentials.Expiration = response.Credentials.Expiration;

            }

            return response;
        }
    }
}
