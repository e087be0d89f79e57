namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// Item definitions for global use
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Name of folder to read/write configuration and log data
        /// </summary>
        public const string WCFolderName = "Pelvetro";

        /// <summary>
        /// Name as a source in event logging
        /// </summary>
        public const string WCLogSourceName = "Pelvetro Web Connector";

        /// <summary>
        /// Name of local event log file
        /// </summary>
        public const string WCLogFileName = "rwc_log.dat";

        /// <summary>
        /// Name of local configuration file
        /// </summary>
        public const string WCConfigFileName = "rwc_config.dat";

        /// <summary>
        /// Name of app version file
        /// </summary>
        public const string WCVerFileName = "ver.dat";

        /// <summary>
        /// Name of host connection list file
        /// </summary>
        public const string WCAppListFileName = "wc_applist.dat";

        /// <summary>
        /// Dev environment signifier
        /// </summary>
        public const string WCDevEnvSignifier = "Development";

        /// <summary>
        /// URL link to HTML help file
        /// </summary>
        public const string WCHelpLinkURL = @"https://redirect.vendor.example/webconnector-help";

        /// <summary>
        /// URL to follow for updated install file download
        /// </summary>
        public const string WCDownloadUpdateURL = @"https://redirect.vendor.example/accounts/webconnector-new-version";

        /// <summary>
        /// URL to download the latest version information
        /// </summary>
        public const string WCVerDownloadURLProd = @"https://resources-prod.vendor.example/ver.dat";
        /// <summary>
        /// Staging counterpart of the production version URL; both end in the WCVerFileName name.
        /// </summary>
        public const string WCVerDownloadURLStaging = @"https://resources-staging.vendor.example/ver.dat";

        /// <summary>
        /// URL to download the provider configuration item collection file
        /// </summary>
        public const string WCAppListDownloadURLProd = @"https://resources-prod.vendor.example/wc_applist.dat";
        /// <summary>
        /// Staging counterpart of the production app list URL; both end in the WCAppListFileName
        /// name.
        /// </summary>
        public const string WCAppListDownloadURLStaging = @"https://resources-staging.vendor.example/wc_applist.dat";

        /// <summary>
        /// Character delimiter between column fields used in local storage
        /// </summary>
        public const char Delimiter = (char)31;

        /// <summary>
        /// Log message - new communication request
        /// </summary>
        public const string MsgSchedCommsRequestReceived = @"Communication initated; status: OK; XML received for processing";

        /// <summary>
        /// Log message - new communication request with no requirement to post back data
        /// </summary>
        public const string MsgSchedCommsNoRequest = @"Communication initated; status: OK; no processing requested";

        /// <summary>
        /// Log message - invalid XML received for processing
        /// </summary>
        public const string MsgSchedCommsRequestInvalid = @"Communication initiated; status: FAIL; unrecognised format provided by host";

        /// <summary>
        /// Log message - HttpClient exception occurred during inbound communication
        /// </summary>
        public const string MsgSchedCommsHttpClientError = @"Communication initiated; status: FAIL";

        /// <summary>
        /// Log message - missing connection information prevented test communication from execution
        /// </summary>
        public const string MsgSchedCommsMissingParams = @"Communication initiated; status: FAIL; missing required parameters (return URL and/or company file path)";

        /// <summary>
        /// Log message - retry requested by host
        /// </summary>
        public const string MsgSchedCommsSignalRetry = @"Communication initiated: host has requested retry in {0} minutes";

        /// <summary>
        /// Log message - verify new connection recommended!
        /// </summary>
        public const string MsgVerifyNewConnWarn = @"You have not verified the connection to your Pelvetro Accounts company file. This is strongly recommended as Pelvetro Accounts will require your manual authorisation on the first connection attempt. To verify and/or authorise the connection, edit the item and click the 'Verify connection to QBW file' button.";

        /// <summary>
        /// Log message - warning on user delete connection
        /// </summary>
        public const string MsgConfirmDeleteConn = @"You have elected to delete this connection. This will permanently remove the integration with the connected app. Do you wish to continue?";

        /// <summary>
        /// Log message indicating connect timer is initialised
        /// </summary>
        public const string MsgConnectionTimerInit = @"Connection timer initialised";

        /// <summary>
        /// Log message indicating connect timer is reset
        /// </summary>
        public const string MsgConnectionTimerReInit = @"Connection timer reset";

        /// <summary>
        /// Log message indicating connect timer is stopped
        /// </summary>
        public const string MsgConnectionTimerStop = @"Connection timer stopped";

        /// <summary>
        /// Log message indicating connect timer is paused
        /// </summary>
        public const string MsgConnectionTimerPause = @"Connection timer paused";

        /// <summary>
        /// Log message - response posted to host advising to repeat communication
        /// </summary>
        public const string MsgSchedResponsePostedRepeat = @"Response posted to host; repeat communication requested";

        /// <summary>
        /// Log message - failed to post response to host, retry required
        /// </summary>
        public const string MsgSchedResponsePostedFailRetry = @"Failed to post response to host; retry initiated";

        /// <summary>
        /// Log message - failed to post response to host final attempt
        /// </summary>
        public const string MsgSchedResponsePostedFailFinal = @"Failed to post response to host {0} times; attempt cancelled";

        /// <summary>
        /// Log message - successful response posting, normal schedule cycle
        /// </summary>
        public const string MsgSchedResponsePosted = @"Response posted to host. Next communication as scheduled";

        /// <summary>
        /// Maximum number of log items to maintain which ceases to be displayed (per hour)
        /// </summary>
        public const int MaxLogEntries = 300;

        /// <summary>
        /// Additional entropy for securing Quickbooks account password (placeholder byte array)
        /// </summary>
        public static readonly byte[] AdditionalEntropy = new byte[] { 0, 0, 0, 0, 0 };
    }
}
