/*
 * Plain data holder carrying a qbXML request string, a post URL and a tryAgainIn integer.
 */
using Newtonsoft.Json;

namespace Pelvetro.WebConnector.Infrastructure.Contracts
{
    public class WCRequest
    {
        public string qbXMLRequest { get; set; }
        public string postURL { get; set; }
        public int tryAgainIn { get; set; }
    }
}
