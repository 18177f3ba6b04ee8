/*
 * Reads dealer software content from one S3 bucket and asks the site management API for available
 * updates. S3 calls share one lazily created client built from the static SessionCredentials, so
 * AssumeRole must have stored credentials before the first S3 call, or creation throws. Single
 * objects are fetched through _getResponseObject, which turns a missing key into null; _getData
 * and GetAvailableLanguages then read that response into bytes or XML. Update downloads need the
 * ApplicationMarketInfo given to the constructor, since its market picks the folder.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.SecurityToken;
using Int.BELTALIA.SiteManagement.Client.models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Int.BELTALIA.SiteManagement.Client
{
    public class AWSS3Integration : IAWSS3Integration
    {
        private AWSIntegrationConfig _config;
        private ApplicationMarketInfo _applicationMarketInfo;
        /// <summary>
        /// Created on the first S3 call from the credentials current at that moment and then kept
        /// for this instance; the internal constructor can supply it instead.
        /// </summary>
        private AmazonS3Client _s3Client;

        public AWSS3Integration(AWSIntegrationConfig config)
        {
            _config = config;
        }

        public AWSS3Integration(AWSIntegrationConfig config, ApplicationMarketInfo applicationMarketInfo) : this(config)
        {
            _applicationMarketInfo = applicationMarketInfo;
        }

        internal AWSS3Integration(AWSIntegrationConfig config, ApplicationMarketInfo applicationMarketInfo, AmazonS3Client s3Client) : this(config, applicationMarketInfo)
        {
            _s3Client = s3Client;
        }

        public async Task<byte[]> GetFlashImage(string path)
        {
            return await this._getData(path);
        }

        public async Task<List<string>> GetFlashWizardList(string prefix)
        {
            var result = new List<string>();
            if (_s3Client == null) _s3Client = new AmazonS3Client(SessionCredentials.Credentials);


            var request = new Amazon.S3.Model.ListObjectsV2Request() { BucketName = _config.BucketName, Prefix = prefix };
            Amazon.S3.Model.ListObjectsV2Response response;
            do
            {
                response = await _s3Client.ListObjectsV2Async(request);
                response.S3Objects.ForEach((s3Object) =>
                {
                    // Skips the object whose key equals the prefix itself: with prefix "wizard/" a
                    // "wizard/" entry is dropped while "wizard/a.png" is kept.
                    if (s3Object.Key != prefix)
                        result.Add(s3Object.Key);
                });
                // Pages through the listing: each response holds one page and the next request
                // continues from its token until IsTruncated is false.
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated);
            return result;
        }

        public async Task<List<DealerSoftwareUpdateResultItem>> GetAvailableDlsUpdates(ApplicationMarketInfo filter)
        {
            // A fresh client is built per call against RegionalApiEndpoint; the unwrapped payload
            // list is returned from Data.data.
            var restClient = new SiteManagementClient(_config.RegionalApiEndpoint, string.Empty);
            restClient.ThrowExceptions = true;

            var response = await restClient.GetAvailableSoftwareUpdates(filter);
            return response.Data.data;
        }

        public async Task<byte[]> GetLanguage(string languageName)
        {
            return await this._getData("dls_translations/" + languageName);
        }

        internal async Task DownloadDLSUpdate(AmazonS3Client s3Client, TransferUtility transferUtility, string updateName, string targetFullPath)
        {
            // Market info comes only from the two- and three-argument constructors; without it the
            // S3 key cannot be built. Example: market "eu" and update "v2.zip" give key
            // "dls_updates/eu/v2.zip", written to targetFullPath.
            if (_applicationMarketInfo == null) throw new ApplicationException("ApplicationMarketInfo not supplied in constructor");
            await transferUtility.DownloadAsync(targetFullPath, _config.BucketName, "dls_updates/" + _applicationMarketInfo.market + "/" + updateName);
        }

        public async Task DownloadDLSUpdate(string updateName, string targetFullPath)
        {
            if (_s3Client == null) _s3Client = new AmazonS3Client(SessionCredentials.Credentials);
            var tx = new TransferUtility(_s3Client);
            await DownloadDLSUpdate(_s3Client, tx, updateName, targetFullPath);
        }

        /// <summary>
        /// Returns null when the key does not exist; otherwise reads the body in 32 KB chunks until
        /// Read returns 0 and collects them into one array.
        /// </summary>
        private async Task<byte[]> _getData(string key)
        {
            byte[] bytes = null;
            try
            {
                using (var response = await _getResponseObject(key))
                {
                    if (response != null)
                        using (Stream responseStream = response.ResponseStream)
                        {
                            List<byte> ls = new List<byte>();
                            byte[] buffer = new byte[32768];
                            int bytesRead;
                            do
                            {
                                bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                                ls.AddRange(buffer.Take(bytesRead));
                            } while (bytesRead > 0);
                            bytes = ls.ToArray();
                        }
                }
            }
            catch (Amazon.SecurityToken.Model.ExpiredTokenException e)
            {
                throw e;
            }
            return bytes;
        }

        public async Task<XDocument> GetAvailableLanguages()
        {
            XDocument availableLanguages = null;
            try
            {
                using (var response = await _getResponseObject("dls_translations/availableLanguageFiles.xml"))
                {
                    if (response != null)
                        using (StreamReader reader = new StreamReader(response.ResponseStream))
                        {
                            string xmlInString = reader.ReadToEnd();
                            availableLanguages = XDocument.Parse(xmlInString);
                        }
                }
            }
            catch (Amazon.SecurityToken.Model.ExpiredTokenException e)
            {
                // An expired STS token is reported as AuthenticationException, the same type
                // SessionCredentials.Credentials throws when no credentials are set.
                throw new System.Security.Authentication.AuthenticationException(e.Message);
            }
            return availableLanguages;
        }

        private async Task<Amazon.S3.Model.GetObjectResponse> _getResponseObject(string key)
        {
            if (_s3Client == null) _s3Client = new AmazonS3Client(SessionCredentials.Credentials);

            try
            {
                var response = await _s3Client.GetObjectAsync(new Amazon.S3.Model.GetObjectRequest { BucketName = _config.BucketName, Key = key });
                return response;
            }
            catch (AmazonS3Exception e) when (e.ErrorCode == "NoSuchKey")
            {
                return null;
            }
        }
    }
}
