/*
 * Settings shared by the sign-in and S3 code: OktaAuthentication reads the OIDC values, role ARN,
 * region and lifetime, AWSS3Integration reads the bucket and API endpoint, and SigninResult holds
 * the tokens and error state of one sign-in.
 */
using Amazon;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;

namespace Int.BELTALIA.SiteManagement.Client
{
    public class AWSIntegrationConfig
    {
        /// <summary>
        /// Used by SignIn as the starting result when SessionCredentials holds none.
        /// </summary>
        public SigninResult LoginResult;
        public string EnvironmentName { get; set; }
        public string BucketName { get; set; }
        /// <summary>
        /// Seconds, sent as DurationSeconds when assuming the role, so 3600 asks for one-hour
        /// credentials.
        /// </summary>
        public int SessionLifetime = 3600;
        public string RoleARN = "arn:aws:iam::AWS_ACCOUNT_ID:role/YOUR_ROLE_NAME";
        public string OidcClientId = "YOUR_OIDC_CLIENT_ID";
        public string OidcAuthority = "https://identity.example/oauth2/YOUR_AUTH_SERVER_ID";
        public string OidcDiscoverEndpoint = "https://identity.example/oauth2/v1/clients";
        public string RegionalApiEndpoint = "";
        public RegionEndpoint AwsRegion = RegionEndpoint.USEast2;

    }

    public class SigninResult
    {
        public string RefreshToken { get; internal set; }
        public string AccessToken { get; internal set; }
        public string IdentityToken { get; internal set; }
        public string UserSub { get; internal set; }
        public string UserName { get; internal set; }
        public string Error { get; internal set; }
        public string ErrorDescription { get; internal set; }
        public bool IsError { get; internal set; }
    }
}
