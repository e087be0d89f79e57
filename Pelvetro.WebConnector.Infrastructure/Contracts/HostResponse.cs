/*
 * Plain data holder pairing a repeat-communication flag with a state string.
 */
namespace Pelvetro.WebConnector.Infrastructure.Contracts
{
    public class HostResponse
    {
        public bool repeatCommunication { get; set; }
        public string state { get; set; }
    }
}
