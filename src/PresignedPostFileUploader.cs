/*
 * Uploads files one by one to S3 with presigned POST form fields, one multipart request per file.
 */
using Int.BELTALIA.SiteManagement.Client.models;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Int.BELTALIA.SiteManagement.Client
{
    internal class PresignedPostFileUploader : IPresignedPostFileUpload
    {
        private readonly IRestClient restClient;
        /// <summary>
        /// Throws on any transport or HTTP error and has no timeout, so a slow upload waits
        /// indefinitely.
        /// </summary>
        public PresignedPostFileUploader(string baseUrl)
        {
            restClient = new RestClient(baseUrl);
            restClient.ThrowOnAnyError = true;
            restClient.Timeout = Timeout.Infinite;
        }
        /// <summary>
        /// Uses the given client as is; the settings above are not applied to it.
        /// </summary>
        public PresignedPostFileUploader(IRestClient restClient)
        {
            this.restClient = restClient;
        }

        public async Task UploadFiles(string s3Key, PreSignedHttpHeaders headers, IList<string> files)
        {
            // An empty or null list is an error rather than a no-op.
            if (files == null || files.Count == 0)
            {
                throw new SiteManagementException("UploadFiles, nothing to upload");
            }
            for (var i = 0; i < files.Count; i++)
            {
                var fullFilePath = files[i];
                var fileName = Path.GetFileName(fullFilePath);
                // A new request per file, since each carries its own key and file part.
                var request = new RestRequest(Method.POST);
                request.AlwaysMultipartFormData = true;
                // Object key is s3Key plus the bare file name: s3Key "fb/42/" and path
                // "logs/a.txt" give "fb/42/a.txt".
                request.AddParameter("key", s3Key + fileName);
                request.AddParameter("bucket", headers.bucket);
                request.AddParameter("X-Amz-Algorithm", headers.XAmzAlgorithm);
                request.AddParameter("X-Amz-Credential", headers.XAmzCredential);
                request.AddParameter("X-Amz-Date", headers.XAmzDate);
                request.AddParameter("X-Amz-Security-Token", headers.XAmzSecurityToken);
                request.AddParameter("Policy", headers.Policy);
                request.AddParameter("X-Amz-Signature", headers.XAmzSignature);
                try
                {
                    request.AddFile("file", fullFilePath);
                }
                catch (FileNotFoundException fnfe)
                {
                    // A missing file stops the loop; files before it stay uploaded.
                    throw new SiteManagementException("UploadFiles, error finding files", fnfe);
                }

                var response = await restClient.ExecuteAsync(request);
                // Any failed response also stops the loop, leaving earlier files in place.
                if (response.IsSuccessful == false)
                {
                    throw new SiteManagementException("UploadFeedbackAttachmentFiles failed while uploading", response);
                }
            }
        }
    }
}
