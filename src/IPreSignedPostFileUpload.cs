using RestSharp;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading.Tasks;
using Int.BELTALIA.SiteManagement.Client.models;

namespace Int.BELTALIA.SiteManagement.Client
{
    /// <summary>
    /// Abstraction for pushing local files to cloud storage through a pre-signed POST. It is
    /// internal, so only code inside this assembly can supply or replace the upload mechanism.
    /// </summary>
    internal interface IPresignedPostFileUpload
    {
        /// <summary>
        /// Asynchronous call for post-upload, bulk upload of files.
        /// </summary>
        /// <param name="s3Key">Destination S3 key to upload</param>
        /// <param name="headers">Headers object to set on the request</param>
        /// <param name="files">List of absolute file paths to upload</param>
        Task UploadFiles(string s3Key, PreSignedHttpHeaders headers, IList<string> files);
    }
}
