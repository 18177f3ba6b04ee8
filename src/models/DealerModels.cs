using System;
using System.Collections.Generic;

namespace Int.BELTALIA.SiteManagement.Client.models
{
    #region dealer models
    public abstract class DealerBaseModel
    {
        /// <summary>
        /// the name of the dealer company
        /// </summary>
        public string dealer_name { get; set; }
        /// <summary>
        /// an appropriate customer service number for the dealer
        /// </summary>
        public string dealer_phone_number { get; set; }
        /// <summary>
        /// an appropriate customer service email for the dealer
        /// </summary>
        public string dealer_email { get; set; }
        /// <summary>
        /// a valid mailing address for the dealer
        /// </summary>
        public string dealer_address { get; set; }
    }

    /// <summary>
    /// DealerInstallationID and NewUserApproveToken are aliases for the same two fields, so a
    /// serializer would write each value twice.
    /// </summary>
    public class DealerInstallationIdModel
    {
        /// <summary>
        /// should only be specified when PATCHING
        /// </summary>
        public string dealer_id { get; set; }
        /// <summary>
        /// this should only be specified when creating a new dealer account
        /// </summary>
        public string dealer_approve_token { get; set; }

        /// <summary>
        /// This alias shares storage with dealer_id; setting either one changes both.
        /// </summary>
        public string DealerInstallationID { get { return dealer_id; } set { dealer_id = value; } }

        public string NewUserApproveToken { get { return dealer_approve_token; } set { dealer_approve_token = value; } }
    }

    /// <summary>
    /// The client sets new_token_needed to true after a create or a join and to false after an
    /// update.
    /// </summary>
    public class DealerInstallationIdValidationModel : DealerInstallationIdModel
    {
        /// <summary>
        /// will be true if the dealer_id was invalid or changed and a new token was issued
        /// </summary>
        public bool new_token_needed { get; set; }
    }

    /// <summary>
    /// The list lookup in GetDealerInstallationInfoAsync matches on dealer_id using ordinal,
    /// case-sensitive equality.
    /// </summary>
    public class DealerModel : DealerBaseModel
    {
        /// <summary>
        /// the ID of the dealer company which will be supplied to JDL in the installer to help process dealer type updates        
        /// </summary>
        public string dealer_id { get; set; }
        /// <summary>
        /// used to tell what security role the end user has - not displayed to DealerInstallationIdType
        /// </summary>
        public int role { get; set; }
        /// <summary>
        /// used to tell if the end user has permission to view this dealer - not displayed to DealerInstallationIdType
        /// </summary>
        public bool is_invitation { get; set; }
    }

    /// <summary>
    /// post dealer create company model
    /// </summary>
    public class DealerCreateModel : DealerBaseModel
    {
        /// <summary>
        /// an alias indicating who you are in relation to the company (ie. John, the worker bee)
        /// </summary>
        public string user_alias { get; set; }
    }

    /// <summary>
    /// Copies only the four base fields, so user_alias from a DealerCreateModel is not sent in
    /// updates.
    /// </summary>
    public class DealerUpdateModel : DealerBaseModel
    {
        /// <summary>
        /// A parameterless constructor is needed so that deserializers can create instances.
        /// </summary>
        public DealerUpdateModel() { /*used when deserializing */}

        public DealerUpdateModel(DealerBaseModel baseModel)
        {
            dealer_address = baseModel.dealer_address;
            dealer_email = baseModel.dealer_email;
            dealer_name = baseModel.dealer_name;
            dealer_phone_number = baseModel.dealer_phone_number;
        }
    }

    /// <summary>
    /// The property name matches the JSON key the join endpoint reads.
    /// </summary>
    public class DealerRequestToJoinModel
    {
        public string dealer_approve_token { get; set; }
    }
    #endregion dealer models

    /// <summary>
    /// post filter create model - required input for s3 functions
    /// </summary>
    public class ApplicationMarketInfo
    {
        /// <summary>
        /// flash, ext, ls, sensor - whatever are supplied to API with this user will return
        /// </summary>
        public string market { get; set; }
        /// <summary>
        /// GetAvailableSoftwareUpdates requires only market; these fields may be left null.
        /// </summary>
        public string product { get; set; }
        public string os_version { get; set; }
        public string installation_type { get; set; }
        /// <summary>
        /// indicates current version of installed application - all items with match or lesser version strings will be returned
        /// </summary>
        public string version { get; set; }

    }
    public class DealerFeedbackFinalizeModel
    {
        public string feedback { get; set; }
        public List<string> attachments { get; set; }
    }
    public class DealerSoftwareUpdateResultItem
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string File { get; set; }

        public string Description { get; set; }

        public string PackageType { get; set; }

        public string Market { get; set; }

        public string Exclusive { get; set; }

        public string DatabaseVersion { get; set; }

        public string UpdaterVersion { get; set; }

        public string EngineVersion { get; set; }

        public string Check { get; set; }
    }
    /// <summary>
    /// These are the form fields for the pre-signed S3 POST returned when feedback is started. The
    /// property names carry no dashes, so mapping them to the X-Amz-* form keys depends on the
    /// serializer.
    /// </summary>
    public class PreSignedHttpHeaders
    {
        public string bucket { get; set; }
        public string XAmzAlgorithm { get; set; }
        public string XAmzCredential { get; set; }
        public string XAmzDate { get; set; }
        public string XAmzSecurityToken { get; set; }
        public string XAmzSignature { get; set; }
        public string Policy { get; set; }
    }
    public class FeedbackInitiateData
    {
        /// <summary>
        /// the uniqueid given to the feedback instance - you want to track this for finalize feedback
        /// </summary>
        public string feedbackId { get; set; }
        /// <summary>
        /// url for posting file
        /// </summary>
        public string url { get; set; }
        /// <summary>
        /// key for file - you won't need this
        /// </summary>
        public string s3Key { get; set; }
        /// <summary>
        /// The conditions are kept as a raw string and are not parsed.
        /// </summary>
        public string conditions { get; set; }
        public PreSignedHttpHeaders fields { get; set; }
    }

    public class FeedbackInitiateResponse : ApiBaseResponse<FeedbackInitiateData>
    {
    }
}
