/*
 * Drives one feedback submission in three steps against the site management API:
 * InitiateFeedbackAsync gets a presigned upload target and stores it in initData,
 * UploadFeedbackAttachmentFilesAsync posts the files there and remembers the list, and
 * FinalizeFeedbackAsync sends the text with the file names. The steps share initData and
 * _uploadedFileList, so they must run in that order, though the upload step may be skipped to
 * finalize without attachments.
 */
using Int.BELTALIA.SiteManagement.Client.models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IO = System.IO;

namespace Int.BELTALIA.SiteManagement.Client
{
    public class FeedbackManagementClient : IFeedbackManagementClient
    {
        /// <summary>
        /// Set only after every file in the list uploaded; FinalizeFeedbackAsync reports these
        /// names as attachments.
        /// </summary>
        private IList<string> _uploadedFileList;

        public ISiteManagementClient SiteManagementClient { get; private set; }

        public FeedbackInitiateData initData { get; internal set; }

        public FeedbackManagementClient(ISiteManagementClient restClient)
        {
            if (restClient == null)
                throw new DealerFeedbackException("restClient should not be null");
            // The dealer info is checked here and read again by later calls for dealer_id.
            var dealerInfo = restClient.DealerInstallationInfo;
            if (dealerInfo == null)
                throw new DealerFeedbackException("restClient should have a valid DealerIdentity set");
            this.SiteManagementClient = restClient;
        }

        public async Task<FeedbackInitiateData> InitiateFeedbackAsync(ApplicationMarketInfo payload)
        {
            // Initiation also requires the dealer identity to have been validated on the shared
            // client.
            if (!SiteManagementClient.DealerIdentityValidated)
                throw new DealerManagementException("Dealer identity not validated. You need to call UpdateOrCreateNewDealerIdentity before calling InitiateFeedbackAsync");
            var response = await this.SiteManagementClient.InitiateFeedbackAsync(SiteManagementClient.DealerInstallationInfo.dealer_id, payload);
            if (response.IsSuccessful)
            {
                this.initData = response.Data.data;
                return response.Data.data;
            }
            throw new DealerFeedbackException("InitiateFeedbackAsync failed", response, response.Data);
        }


        public async Task UploadFeedbackAttachmentFilesAsync(IList<string> files)
        {
            // initData comes from InitiateFeedbackAsync; without its url and fields the presigned
            // POST cannot be built.
            if (string.IsNullOrWhiteSpace(this.initData.url) || this.initData.fields == null)
            {
                throw new DealerFeedbackException("bad FeedbackInitiateData");
            }
            await UploadFeedbackAttachmentFiles(new PresignedPostFileUploader(this.initData.url), initData, files);
        }

        internal async Task UploadFeedbackAttachmentFiles(IPresignedPostFileUpload uploader, FeedbackInitiateData feedbackInfo, IList<string> files)
        {
            try
            {
                await uploader.UploadFiles(feedbackInfo.s3Key, feedbackInfo.fields, files);
                _uploadedFileList = files;

            }
            catch (SiteManagementException sme)
            {
                // Uploader errors are rewrapped as DealerFeedbackException; the file list is then
                // not recorded.
                throw new DealerFeedbackException("UploadFeedbackAttachmentFiles failed", sme);
            }
        }

        public async Task FinalizeFeedbackAsync(string feedbackText)
        {

            List<string> onlyFileNameList = new List<string>();
            if (_uploadedFileList != null)
                foreach(var item in _uploadedFileList)
                {
                    // Only the file name is sent, so "logs/app.txt" becomes "app.txt", matching
                    // the name used in the uploaded object key.
                    onlyFileNameList.Add(IO.Path.GetFileName(item));
                }


            var body = new DealerFeedbackFinalizeModel() { feedback = feedbackText, attachments = onlyFileNameList };
            var response = await this.SiteManagementClient.FinalizeFeedbackAsync(this.SiteManagementClient.DealerInstallationInfo.dealer_id, this.initData.feedbackId, body);
            if (response == null || !response.IsSuccessful)
            {
                throw new DealerManagementException("FinalizeFeedbackAsync failed", response, response == null ? null : response.Data);
            }
        }

    }
}
