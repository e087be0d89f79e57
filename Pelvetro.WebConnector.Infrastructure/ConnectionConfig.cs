namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// Holder for data returned from host with advice on next communication
    /// </summary>
    public class ConnectionConfig
    {
        /// <summary>
        /// Defaults are zero retry minutes and an empty host state, so a new instance never starts
        /// with a null HostState.
        /// </summary>
        public ConnectionConfig()
        {
            RetryInMinutes = 0;
            HostState = string.Empty;
        }

        /// <summary>
        /// hostState is stored as given; a null value is not replaced.
        /// </summary>
        public ConnectionConfig(int retryMinutes, string hostState)
        {
            RetryInMinutes = retryMinutes;
            HostState = hostState;
        }

        public int RetryInMinutes { get; set; }

        public string HostState { get; set; }
    }
}
