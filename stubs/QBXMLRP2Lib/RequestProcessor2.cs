// Stand-in for the request processor of the accounts program's SDK (the QBXMLRP2Lib COM library),
// which needs the accounts program itself and cannot be had here. It holds only the members that
// RASDKWrapper calls: a session opens on any company file that exists, and every request in a
// qbXML message is answered with a status of 0. On Windows the real COM library replaces it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace QBXMLRP2Lib
{
    /// <summary>
    /// Authorisation preferences of a connection; the flags are kept, not enforced.
    /// </summary>
    public class AuthPreferences
    {
        private int authFlags;

        public void PutAuthFlags(int authFlags)
        {
            this.authFlags = authFlags;
        }
    }

    public class RequestProcessor2
    {
        /// <summary>
        /// The error of a company file that cannot be opened, as RequestProcessor reports it.
        /// </summary>
        private const int FileNotOpened = unchecked((int)0x80040408);

        private const int Failed = unchecked((int)0x80004005);

        private readonly HashSet<string> tickets = new HashSet<string>();

        private bool connectionOpen;

        public AuthPreferences AuthPreferences { get; } = new AuthPreferences();

        public void OpenConnection2(string appID, string appName, QBXMLRPConnectionType connType)
        {
            this.connectionOpen = true;
        }

        public string BeginSession(string qbFileName, QBFileMode reqFileMode)
        {
            if (!this.connectionOpen)
            {
                throw new COMException("No connection is open.", Failed);
            }

            if (string.IsNullOrWhiteSpace(qbFileName) || !File.Exists(qbFileName))
            {
                throw new COMException("Could not open the company file " + qbFileName + ".", FileNotOpened);
            }

            string ticket = Guid.NewGuid().ToString("B");
            lock (this.tickets)
            {
                this.tickets.Add(ticket);
            }

            return ticket;
        }

        public string ProcessRequest(string ticket, string inputRequest)
        {
            lock (this.tickets)
            {
                if (ticket == null || !this.tickets.Contains(ticket))
                {
                    throw new COMException("The session ticket is not valid.", Failed);
                }
            }

            XDocument request;
            try
            {
                request = XDocument.Parse(inputRequest);
            }
            catch (Exception ex)
            {
                throw new COMException("The request is not valid XML: " + ex.Message, Failed);
            }

            var msgsRs = new XElement("QBXMLMsgsRs");
            foreach (XElement msgsRq in request.Descendants("QBXMLMsgsRq"))
            {
                foreach (XElement rq in msgsRq.Elements())
                {
                    string name = rq.Name.LocalName;
                    if (!name.EndsWith("Rq"))
                    {
                        continue;
                    }

                    var rs = new XElement(name.Substring(0, name.Length - 2) + "Rs");
                    if (rq.Attribute("requestID") != null)
                    {
                        rs.SetAttributeValue("requestID", rq.Attribute("requestID").Value);
                    }

                    rs.SetAttributeValue("statusCode", "0");
                    msgsRs.Add(rs);
                }
            }

            var response = new XDocument(new XDeclaration("1.0", null, null), new XElement("QBXML", msgsRs));
            return response.Declaration + response.ToString();
        }

        public void EndSession(string ticket)
        {
            lock (this.tickets)
            {
                this.tickets.Remove(ticket);
            }
        }

        public void CloseConnection()
        {
            this.connectionOpen = false;
        }
    }
}
