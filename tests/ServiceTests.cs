/*
 * Integration tests against the sign-in provider, dealer service and S3 bucket named by the DLS_*
 * variables. TestHost plays the installer, with or without a browser. SignInTests reaches the
 * static SessionCredentials through SignIn and AssumeRole, and StorageTests reuses that helper
 * before its bucket reads. DealerTests and FeedbackTests never sign in; they give each simulated
 * user a fresh random bearer token instead. Some tests write SessionCredentials directly, so the
 * sign-in tests set up the state they rely on.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using IdentityModel.OidcClient.Browser;
using Int.BELTALIA.SiteManagement.Client;
using Int.BELTALIA.SiteManagement.Client.models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// SessionCredentials is static: the tests that sign in must not run side by side
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Int.BELTALIA.SiteManagement.Client.Tests
{
    /// <summary>
    /// The installer's side for these tests, on the settings that stubs/with-stubs exports.
    /// </summary>
    internal class TestHost : IAwsIntegrationHelper
    {
        private readonly SimpleBrowser browser;

        private readonly AWSIntegrationConfig config = new AWSIntegrationConfig
        {
            OidcAuthority = Environment.GetEnvironmentVariable("DLS_OIDC_AUTHORITY"),
            OidcDiscoverEndpoint = Environment.GetEnvironmentVariable("DLS_OIDC_AUTHORITY"),
            OidcClientId = Environment.GetEnvironmentVariable("DLS_OIDC_CLIENT_ID"),
            RegionalApiEndpoint = Environment.GetEnvironmentVariable("DLS_API_ENDPOINT"),
            BucketName = Environment.GetEnvironmentVariable("DLS_BUCKET"),
            RoleARN = Environment.GetEnvironmentVariable("DLS_ROLE_ARN")
        };

        // without a browser only a refresh can sign in
        public TestHost(bool withBrowser = true)
        {
            // 8620 and 8629 differ from ExampleHost's pair and from the pair used by the abandoned
            // sign-in test.
            browser = withBrowser ? new SimpleBrowser(8620, 8629) : null;
        }

        public IBrowser GetBrowser() { return browser; }
        /// <summary>
        /// Returns null for a host built without a browser, through ?. instead of a
        /// NullReferenceException.
        /// </summary>
        public string GetRedirectUri() { return browser?.RedirectUri; }
        public AWSIntegrationConfig GetConfig() { return config; }
        public void SetLoginResult(SigninResult loginResult) { config.LoginResult = loginResult; }
        // the installer's dialogs, which these tests don't need
        public Task<bool> EnterSiteInfo() { throw new NotSupportedException(); }
        public Task<DealerModel> TryLoadDealerSiteInfo() { throw new NotSupportedException(); }
        public ApplicationMarketInfo GetApplicationMarketInfo() { throw new NotSupportedException(); }
        public SiteManagementClient GetSiteManagementClient() { throw new NotSupportedException(); }
    }

    public class SignInTests
    {
        /// <summary>
        /// StorageTests calls this before reading the bucket. It builds a fresh host with a browser
        /// each time, so it doesn't depend on a login left by another test.
        /// </summary>
        internal static async Task<OktaAuthentication> SignInAndAssumeRole()
        {
            var okta = new OktaAuthentication(new TestHost());
            Assert.False((await okta.SignIn()).IsError);
            Assert.NotNull(await okta.AssumeRole());
            return okta;
        }

        [Fact]
        public async Task SignInThenRefresh()
        {
            // Drops any login kept by an earlier test, so this first SignIn can't start from a
            // stored one.
            SessionCredentials.LoginResult = null;
            var host = new TestHost();

            var first = await new OktaAuthentication(host).SignIn();
            Assert.False(first.IsError, first.Error);
            Assert.Equal("johndoe", first.UserSub);
            Assert.NotEmpty(first.AccessToken);
            Assert.NotEmpty(first.IdentityToken);
            var firstRefreshToken = first.RefreshToken;
            // SignIn is expected to pass this very result object to SetLoginResult, which keeps it
            // in the config.
            Assert.Same(first, host.GetConfig().LoginResult);

            // a later run reuses the login kept in SessionCredentials
            var second = await new OktaAuthentication(new TestHost(withBrowser: false)).SignIn();
            Assert.False(second.IsError, second.Error);
            Assert.NotEmpty(second.RefreshToken);
            // The refresh must give a new refresh token, not return the first one again.
            Assert.NotEqual(firstRefreshToken, second.RefreshToken);
        }

        [Fact]
        public async Task AssumeRoleFillsSessionCredentials()
        {
            var okta = await SignInAndAssumeRole();

            Assert.True(SessionCredentials.HasCredentials);
            Assert.False(string.IsNullOrEmpty(SessionCredentials.Credentials.GetCredentials().Token));
            Assert.True(SessionCredentials.Expiration > DateTime.Now);
            Assert.False(await okta.IsLoginRequired());

            // expired, and neither a refresh token nor a browser to sign in again
            SessionCredentials.Expiration = DateTime.Now.AddMinutes(-1);
            SessionCredentials.LoginResult = null;
            // This leaves SessionCredentials expired and without a login for later tests.
            // SignInThenRefresh and SignInAndAssumeRole both build a host with a browser.
            Assert.True(await new OktaAuthentication(new TestHost(withBrowser: false)).IsLoginRequired());
        }

        [Fact]
        public async Task AbandonedSignInEndsOnCancelAndFreesThePort()
        {
            var browser = new SimpleBrowser(8630, 8631);
            // the browser goes elsewhere and never comes back to the listener
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // Only the 500 ms cancel can end this call, and a cancel is expected to report
                // Timeout. Running the same browser twice checks that a cancelled attempt leaves
                // it ready for the next one.
                var invoke = browser.InvokeAsync(new BrowserOptions("http://127.0.0.1:9/", browser.RedirectUri), new CancellationTokenSource(500).Token);
                // Task.Delay(10000) caps the wait: if invoke is still running after 10 s, WhenAny
                // returns the delay and Assert.Same fails instead of hanging. Once the assert
                // passes, invoke has finished, so reading Result doesn't block.
                Assert.Same(invoke, await Task.WhenAny(invoke, Task.Delay(10000)));
                Assert.Equal(BrowserResultType.Timeout, invoke.Result.ResultType);
            }
        }
    }

    public class DealerTests
    {
        /// <summary>
        /// This is null when DLS_API_ENDPOINT is not set. FeedbackTests also uses it through
        /// NewUser.
        /// </summary>
        internal static readonly string Api = Environment.GetEnvironmentVariable("DLS_API_ENDPOINT");

        // each distinct bearer token is one user of the dealer service
        internal static SiteManagementClient NewUser(DealerInstallationIdModel installation = null)
        {
            // A new Guid per call, so no two clients share a user. The empty
            // DealerInstallationIdModel is required, because RuleTests expects dealer calls on a
            // client without one to throw.
            return new SiteManagementClient(Api, Guid.NewGuid().ToString(), installation ?? new DealerInstallationIdModel());
        }

        internal static DealerCreateModel Dealer(string name)
        {
            // Only dealer_name varies between tests; the other fields are fixed sample values.
            return new DealerCreateModel { dealer_name = name, dealer_email = "shop@dealer.example", dealer_phone_number = "555-0100", dealer_address = "1 Main St", user_alias = "Jo" };
        }

        [Fact]
        public async Task RegisterCreatesThenUpdates()
        {
            var client = NewUser();

            // A user with an empty installation model creates a dealer, and new_token_needed is
            // true. The client is expected to copy the new dealer_id into its own
            // DealerInstallationInfo.
            var created = await client.UpdateOrCreateNewDealerInstallation(Dealer("Create Co"));
            Assert.True(created.new_token_needed);
            Assert.False(string.IsNullOrEmpty(created.dealer_id));
            Assert.Equal(created.dealer_id, client.DealerInstallationInfo.dealer_id);

            // The same client calling again updates that dealer: same dealer_id, new_token_needed
            // false, and a different non-empty approve token. The rename shows on the next read.
            var updated = await client.UpdateOrCreateNewDealerInstallation(Dealer("Renamed Co"));
            Assert.False(updated.new_token_needed);
            Assert.Equal(created.dealer_id, updated.dealer_id);
            Assert.False(string.IsNullOrEmpty(updated.dealer_approve_token));
            Assert.NotEqual(created.dealer_approve_token, updated.dealer_approve_token);
            Assert.Equal("Renamed Co", (await client.GetDealerInstallationInfoAsync()).dealer_name);
        }

        [Fact]
        public async Task JoinWithApproveToken()
        {
            var created = await NewUser().UpdateOrCreateNewDealerInstallation(Dealer("Join Co"));
            // A second user holding the dealer's id and current approve token joins it.
            // new_token_needed comes back true, as on creation.
            var joiner = NewUser(new DealerInstallationIdModel { dealer_id = created.dealer_id, dealer_approve_token = created.dealer_approve_token });

            var joined = await joiner.UpdateOrCreateNewDealerInstallation(Dealer("Join Co"));

            Assert.True(joined.new_token_needed);
            Assert.Equal(created.dealer_id, joined.dealer_id);
            Assert.Equal("Join Co", (await joiner.GetDealerInstallationInfoAsync()).dealer_name);
        }

        [Fact]
        public async Task JoinWithWrongTokenIsRefused()
        {
            var created = await NewUser().UpdateOrCreateNewDealerInstallation(Dealer("Locked Co"));
            var stranger = NewUser(new DealerInstallationIdModel { dealer_id = created.dealer_id, dealer_approve_token = "wrong" });

            var e = await Assert.ThrowsAsync<DealerManagementException>(() => stranger.UpdateOrCreateNewDealerInstallation(Dealer("Locked Co")));

            // The service's own Forbidden status reaches ApiResponse, following the order that
            // RuleTests pins down.
            Assert.Equal(HttpStatusCode.Forbidden, e.ApiResponse.status_code);
        }

        [Fact]
        public async Task JoinUnknownDealerCreatesANewOne()
        {
            var client = NewUser(new DealerInstallationIdModel { dealer_id = "no-such-dealer", dealer_approve_token = "any" });

            // An id the service doesn't know gives a new dealer with a different id, not an error.
            var created = await client.UpdateOrCreateNewDealerInstallation(Dealer("Fresh Co"));

            Assert.True(created.new_token_needed);
            Assert.NotEqual("no-such-dealer", created.dealer_id);
            Assert.Equal("Fresh Co", (await client.GetDealerInstallationInfoAsync()).dealer_name);
        }

        [Fact]
        public async Task LeaveDealer()
        {
            var client = NewUser();
            var created = await client.UpdateOrCreateNewDealerInstallation(Dealer("Leave Co"));

            // Leaving is expected to succeed and to leave the user with no dealer. The next read
            // then returns null instead of throwing.
            var left = await client.DeleteDealerCompanyAssociationAsync(created.dealer_id);

            Assert.True(left.IsSuccessful);
            Assert.Null(await client.GetDealerInstallationInfoAsync());
        }
    }

    public class FeedbackTests
    {
        /// <summary>
        /// Each feedback test starts from a user registered with a dealer. The helper then starts a
        /// feedback and requires the signature, credential and policy fields to be filled before
        /// any upload.
        /// </summary>
        private static async Task<FeedbackManagementClient> RegisteredFeedbackClient()
        {
            var client = DealerTests.NewUser();
            await client.UpdateOrCreateNewDealerInstallation(DealerTests.Dealer("Feedback Co"));
            var feedback = new FeedbackManagementClient(client);
            var init = await feedback.InitiateFeedbackAsync(new ApplicationMarketInfo { market = "flash" });
            Assert.False(string.IsNullOrEmpty(init.fields.XAmzSignature));
            Assert.False(string.IsNullOrEmpty(init.fields.XAmzCredential));
            Assert.False(string.IsNullOrEmpty(init.fields.Policy));
            return feedback;
        }

        [Fact]
        public async Task SendFeedbackWithAttachments()
        {
            var feedback = await RegisteredFeedbackClient();
            var folder = Directory.CreateTempSubdirectory().FullName;
            // The files go in a fresh temp folder, so only their bare names matter in the bucket.
            var files = new List<string> { Path.Combine(folder, "log.txt"), Path.Combine(folder, "screen.txt") };
            File.WriteAllText(files[0], "installer log");
            File.WriteAllText(files[1], "screen dump");

            await feedback.UploadFeedbackAttachmentFilesAsync(files);
            await feedback.FinalizeFeedbackAsync("the wizard froze");

            // A separate S3 client with fixed basic credentials reads the objects back,
            // independent of SessionCredentials.
            var s3 = new AmazonS3Client(new BasicAWSCredentials("test", "test"), RegionEndpoint.USEast2);
            foreach (var file in files)
            {
                // Each attachment is expected at initData.s3Key followed by its bare file name,
                // for example s3Key + "log.txt", with the same text as the local file.
                using (var obj = await s3.GetObjectAsync(Environment.GetEnvironmentVariable("DLS_BUCKET"), feedback.initData.s3Key + Path.GetFileName(file)))
                using (var reader = new StreamReader(obj.ResponseStream))
                    Assert.Equal(File.ReadAllText(file), reader.ReadToEnd());
            }
        }

        [Fact]
        public async Task UploadChecksAreWrapped()
        {
            var feedback = await RegisteredFeedbackClient();

            // Both an empty list and a path to a file that doesn't exist (a fresh Guid name) must
            // come out as DealerFeedbackException.
            await Assert.ThrowsAsync<DealerFeedbackException>(() => feedback.UploadFeedbackAttachmentFilesAsync(new List<string>()));
            await Assert.ThrowsAsync<DealerFeedbackException>(() => feedback.UploadFeedbackAttachmentFilesAsync(new List<string> { Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt") }));
        }
    }

    public class StorageTests
    {
        [Fact]
        public async Task UpdatesAreFilteredByMarketAndVersion()
        {
            // Runs without SignInAndAssumeRole. The config-only constructor takes no market, so
            // the market comes with the call.
            var s3 = new AWSS3Integration(new TestHost().GetConfig());

            var updates = await s3.GetAvailableDlsUpdates(new ApplicationMarketInfo { market = "flash", version = "2.9" });

            // The comparison is exact and order-sensitive. For market flash at version 2.9, only
            // the 2.1.0 file may appear, so the 2.10.0 update that FilesComeFromTheBucket
            // downloads must not be listed.
            Assert.Equal(new[] { "flash-suite-2.1.0.upd" }, updates.Select(u => u.File));
        }

        [Fact]
        public async Task FilesComeFromTheBucket()
        {
            await SignInTests.SignInAndAssumeRole();
            var s3 = new AWSS3Integration(new TestHost().GetConfig(), new ApplicationMarketInfo { market = "flash" });

            // The list must be exact, in this order, with the prefix kept in each key.
            Assert.Equal(new List<string> { "flash/prd/wizard-a.img", "flash/prd/wizard-b.img" }, await s3.GetFlashWizardList("flash/prd/"));
            Assert.Equal("flash wizard A image\n", Encoding.UTF8.GetString(await s3.GetFlashImage("flash/prd/wizard-a.img")));
            var languageFiles = (await s3.GetAvailableLanguages()).Root.Elements("language").Select(l => (string)l.Attribute("file"));
            Assert.Equal(new[] { "en.xml", "de.xml" }, languageFiles);
            Assert.Contains("Willkommen", Encoding.UTF8.GetString(await s3.GetLanguage("de.xml")));
            var target = Path.Combine(Directory.CreateTempSubdirectory().FullName, "update.upd");
            await s3.DownloadDLSUpdate("flash-suite-2.10.0.upd", target);
            Assert.Equal("flash suite 2.10.0 update\n", File.ReadAllText(target));
            // A key that isn't in the bucket gives null instead of an exception.
            Assert.Null(await s3.GetFlashImage("flash/prd/missing.img"));

            // a failed read is not a missing file
            var wrongBucket = new AWSS3Integration(new AWSIntegrationConfig { BucketName = "no-such-bucket" });
            await Assert.ThrowsAsync<AmazonS3Exception>(() => wrongBucket.GetFlashImage("flash/prd/wizard-a.img"));
            await Assert.ThrowsAsync<AmazonS3Exception>(() => wrongBucket.GetAvailableLanguages());
        }
    }
}
