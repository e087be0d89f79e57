/*
 * Internal data holder carrying a qbXML response, a connector id, and an error code and message.
 */
namespace Pelvetro.WebConnector.Infrastructure.Contracts
{
    class WCResponse
    {
        public string qbXMLResponse { get; set; }
        public string connectorId { get; set; }
        public string errorCode { get; set; }
        public string errorMsg { get; set; }
    }
}
