/*
 * Carries one host communication through its stages: the host's request and reply address, the
 * local data file, the credentials and the processed response that is posted back.
 */
using System;
using System.Security;

namespace Pelvetro.WebConnector.Infrastructure
{
    internal class ConnectionEvent
    {
        public ConnectionEvent()
        {
            FailCount = 0;
            IsRepeat = false;
        }

        public string ConnectionName { get; set; }

        public string ResponseURI { get; set; }

        public string DataFilePath { get; set; }

        public string QBXMLRequest { get; set; }

        public string QBXMLResponse { get; set; }

        public string CredentialA { get; set; }

        public SecureString CredentialB { get; set; }

        public string ProviderId { get; set; }

        public Guid ConnectionId { get; set; }

        public int FailCount { get; set; }

        /// <summary>
        /// Filled from ConnectionItem's own repeat flag when a timed communication builds the
        /// event.
        /// </summary>
        public bool IsRepeat { get; set; }
    }
}
