using IdentityModel.OidcClient.Browser;
using Int.BELTALIA.SiteManagement.Client.models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Int.BELTALIA.SiteManagement.Client
{
    /// <summary>
    /// types used to facilitate downloading new dealer installers
    /// </summary>
    public interface IAWSS3Integration
    {
        /// <summary>
        /// download the selected object from your selected bucket as a byte array
        /// </summary>
        /// <param name="path">path to the dealer object in the selected bucket</param>
        /// <returns></returns>
        Task<byte[]> GetFlashImage(string path);
        /// <summary>
        /// get the list of available fw objects in the current bucket with the supplied prefix
        /// </summary>
        /// <param name="prefix">flash/prd</param>
        /// <returns></returns>
        Task<List<string>> GetFlashWizardList(string prefix);
        /// <summary>
        /// get the languages folder so we can extract the correct language xml for the current language
        /// </summary>
        /// <param name="languageName">filter name - doesn't include folder name</param>
        /// <returns></returns>
        Task<byte[]> GetLanguage(string languageName);

        #region experimental
        Task<System.Xml.Linq.XDocument> GetAvailableLanguages();
        Task<List<DealerSoftwareUpdateResultItem>> GetAvailableDlsUpdates(ApplicationMarketInfo filter);
        #endregion
    }

    /// <summary>
    /// Connects sign-in, configuration and the site client for an installer host. GetRedirectUri is
    /// expected to match the browser's listener URI.
    /// </summary>
    public interface IAwsIntegrationHelper
    {
        IBrowser GetBrowser();
        string GetRedirectUri();
        Task<bool> EnterSiteInfo();

        AWSIntegrationConfig GetConfig();

        void SetLoginResult(SigninResult loginResult);

        /// <summary>
        /// this method attempts to load site information which may have been saved from a previous installer use or updated since the last install
        /// it may also return null if this is a new install (in which case you may want to call EnterSiteInfo())
        /// </summary>
        /// <returns></returns>
        Task<DealerModel> TryLoadDealerSiteInfo();
        /// <summary>
        /// readonly accessor for current config
        /// </summary>
        /// <returns></returns>
        ApplicationMarketInfo GetApplicationMarketInfo();
        /// <summary>
        /// returns an instance of the site management api client
        /// </summary>
        /// <returns></returns>
        SiteManagementClient GetSiteManagementClient();
    }


    /// <summary>
    /// Feedback runs in order: start it, upload the attachments to the returned URL, then finalize
    /// it using the same feedbackId held in initData.
    /// </summary>
    public interface IFeedbackManagementClient
    {
        FeedbackInitiateData initData { get; }

        Task<FeedbackInitiateData> InitiateFeedbackAsync(models.ApplicationMarketInfo payload);

        Task UploadFeedbackAttachmentFilesAsync(System.Collections.Generic.IList<System.String> files);

        Task FinalizeFeedbackAsync(String feedbackText);
    }

    public interface IOktaAuthentication
    {
        /// <summary>
        /// The result is passed to IAwsIntegrationHelper.SetLoginResult before the client calls can
        /// use its token.
        /// </summary>
        Task<SigninResult> SignIn();
        /// <summary>
        /// gets temporary aws credentials - note you may have to run this again later because these expire
        /// </summary>
        /// <returns></returns>
        Task<Amazon.SecurityToken.Model.AssumeRoleWithWebIdentityResponse> AssumeRole();

        /// <summary>
        /// Checking this before SignIn avoids opening the browser when a usable login already
        /// exists.
        /// </summary>
        Task<bool> IsLoginRequired();
    }
}
