/*
 * Drives the library through one full session, in the order the calls depend on. It signs in and
 * assumes the role, registers the dealer and sends feedback with optional attachments. It then
 * downloads an update, a flash image and a language file from S3. Too few arguments gives exit
 * code 2 and success gives 0. Any exception prints its message and gives exit code 1, with the
 * service status added for a DealerManagementException.
 */
using Int.BELTALIA.SiteManagement.Client;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// Runs each call of the library once: example DEALER_NAME FEEDBACK_TEXT [ATTACHMENT...]
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: example DEALER_NAME FEEDBACK_TEXT [ATTACHMENT...]");
                return 2;
            }
            var host = new ExampleHost(args[0]);
            var okta = new OktaAuthentication(host);
            try
            {
                // The result is only printed: SignIn runs whether it says true or false.
                Console.WriteLine($"IsLoginRequired: {await okta.IsLoginRequired()}");
                var login = await okta.SignIn();
                if (login.IsError)
                    throw new SiteManagementException($"SignIn failed: {login.Error} {login.ErrorDescription}");
                Console.WriteLine($"SignIn: user {login.UserSub}");
                var role = await okta.AssumeRole();
                Console.WriteLine($"AssumeRole: credentials until {role.Credentials.Expiration:u}");

                // This must come after SignIn, because the host builds its site client from the
                // stored access token.
                await host.EnterSiteInfo();
                Console.WriteLine($"EnterSiteInfo: dealer {host.Registration.dealer_id}, approve token {host.Registration.dealer_approve_token}, new_token_needed {host.Registration.new_token_needed}");
                Console.WriteLine($"TryLoadDealerSiteInfo: {(await host.TryLoadDealerSiteInfo()).dealer_name}");

                var feedback = new FeedbackManagementClient(host.GetSiteManagementClient());
                var attachments = args.Skip(2).ToList();
                await feedback.InitiateFeedbackAsync(host.GetApplicationMarketInfo());
                // The upload is skipped when there are no attachments, because
                // tests/ServiceTests.cs expects an empty list to throw DealerFeedbackException.
                if (attachments.Count > 0)
                    await feedback.UploadFeedbackAttachmentFilesAsync(attachments);
                await feedback.FinalizeFeedbackAsync(args[1]);
                Console.WriteLine($"Feedback: {feedback.initData.feedbackId}, files sent: {attachments.Count}");

                var s3 = new AWSS3Integration(host.GetConfig(), host.GetApplicationMarketInfo());
                var updates = await s3.GetAvailableDlsUpdates(host.GetApplicationMarketInfo());
                Console.WriteLine($"GetAvailableDlsUpdates: {string.Join(", ", updates.Select(u => u.Name + " " + u.Version))}");
                // Only the first listed update is downloaded, into the temp folder under its own
                // file name. An empty list throws at index 0, and the catch then returns 1.
                var updatePath = Path.Combine(Path.GetTempPath(), updates[0].File);
                await s3.DownloadDLSUpdate(updates[0].File, updatePath);
                Console.WriteLine($"DownloadDLSUpdate: {updatePath}, {new FileInfo(updatePath).Length} bytes");

                var flashFiles = await s3.GetFlashWizardList("flash/prd/");
                Console.WriteLine($"GetFlashImage: {flashFiles[0]}, {(await s3.GetFlashImage(flashFiles[0])).Length} bytes");

                // Reads the file attribute of the first child of the root. The string cast gives
                // null when that attribute is missing, and First throws when the root has no
                // children.
                var languageFile = (string)(await s3.GetAvailableLanguages()).Root.Elements().First().Attribute("file");
                Console.WriteLine($"GetLanguage: {languageFile}, {(await s3.GetLanguage(languageFile)).Length} bytes");
                return 0;
            }
            catch (Exception e)
            {
                // Only a DealerManagementException carries ApiResponse, and ApiResponse is null
                // when no RestResponse was given, so nothing is appended then. Example: a refused
                // join with Forbidden prints "(status 403)".
                var status = (e as DealerManagementException)?.ApiResponse?.status_code;
                Console.WriteLine($"Error: {e.Message}" + (status == null ? "" : $" (status {(int)status})"));
                return 1;
            }
        }
    }
}
