namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// The results of RequestProcessor.RunTestRequest
    /// </summary>
    public enum RequestConnectionStatus
    {
        NotConnected = 0,
        Connected = 1,
        Unavailable = 2
    }
}
