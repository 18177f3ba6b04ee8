/*
 * Process-wide static store of the last sign-in result and AWS session credentials, written by
 * OktaAuthentication and read by AWSS3Integration and IsLoginRequired.
 */
using Int.BELTALIA.SiteManagement.Client.models;
using System;

namespace Int.BELTALIA.SiteManagement.Client
{
    public static class SessionCredentials
    {
        private static Amazon.Runtime.SessionAWSCredentials _credentials = null;
        public static DateTime Expiration { get; set; }
        public static SigninResult LoginResult { get; set; }

        public static bool HasCredentials
        {
            // Expiration still at DateTime.MinValue, its default, counts as no credentials.
            get { return (_credentials != null && DateTime.MinValue < Expiration); }
        }

        public static bool HasCredentialsExpried
        {
            get
            {
                // Missing credentials count as expired.
                if (_credentials == null || Expiration == null || DateTime.MinValue > Expiration) return true;
                else return (DateTime.Now > Expiration);
            }
        }
        public static Amazon.Runtime.SessionAWSCredentials Credentials
        {
            // Reading before AssumeRole has stored credentials throws AuthenticationException.
            get { if (_credentials == null) throw new System.Security.Authentication.AuthenticationException(); else return _credentials; }
            set { _credentials = value; }
        }
    }

}
