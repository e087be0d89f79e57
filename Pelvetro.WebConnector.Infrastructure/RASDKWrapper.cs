/*
 * Forwards each call unchanged to a single COM request processor behind IRASDKImplementation. The
 * caller sets the order of open, session, process, end and close calls. SetPreferences writes the
 * processor's authorization flags, and Dispose releases the COM object.
 */
using System;
using System.Runtime.InteropServices;
using QBXMLRP2Lib;

namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// Wrapper COM library to be injected into RWCConnectionEngine implementing IRASDKImplementation. Required for automated testing 
    /// </summary>
    public class RASDKWrapper : IRASDKImplementation, IDisposable
    {
        private bool isDisposed;
        /// <summary>
        /// Static, so it is shared by every wrapper, and each SetPreferences call overwrites it
        /// with the latest processor's preferences.
        /// </summary>
        private static AuthPreferences authPreferences { get; set; }
        private RequestProcessor2 qbXmlRp;

        public RASDKWrapper()
        {
            qbXmlRp = new RequestProcessor2();
        }

        public void SetPreferences()
        {
            authPreferences = qbXmlRp.AuthPreferences;
            int NoValues = 1;
            int ReadOnly = 2;
            int ReadWrite = 4;
            int UnattendedMode = 8;
            int Preferences = 0;
            Preferences |= NoValues;
            Preferences |= ReadOnly;
            Preferences |= ReadWrite;
            // The four flags OR together as 1 | 2 | 4 | 8 = 15, the value passed to PutAuthFlags.
            Preferences |= UnattendedMode;

            authPreferences.PutAuthFlags(Preferences);
        }

        public void OpenConnection2(string appId, string appName, QBXMLRPConnectionType connectionType)
        {
            qbXmlRp.OpenConnection2(appId, appName, connectionType);
        }

        public string BeginSession(string filePath, QBFileMode fileMode)
        {
            return qbXmlRp.BeginSession(filePath, fileMode);
        }

        public string ProcessRequest(string sessionId, string qbxml)
        {
            return qbXmlRp.ProcessRequest(sessionId, qbxml);
        }

        public void EndSession(string sessionId)
        {
            qbXmlRp.EndSession(sessionId);
        }

        public void CloseConnection()
        {
            qbXmlRp.CloseConnection();
        }

        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }

            this.isDisposed = true;
            int rc = 0;
            if (qbXmlRp != null && Marshal.IsComObject(qbXmlRp))
            {
                // ReleaseComObject returns the remaining reference count, so looping until it
                // reaches zero drops every reference held on the object; isDisposed stops a second
                // Dispose from repeating this.
                do
                {
                    rc = Marshal.ReleaseComObject(qbXmlRp);
                }
                while (rc > 0);
            }

            qbXmlRp = null;
        }
    }
}
