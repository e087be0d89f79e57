/*
 * Declares a disposable surface over the QBXMLRP2Lib request processor. A caller opens a
 * connection, begins a session on a file to get a ticket, and processes qbXML with that ticket. It
 * then ends the session and closes the connection.
 */
using System;

using QBXMLRP2Lib;

namespace Pelvetro.WebConnector.Infrastructure
{
    public interface IRASDKImplementation : IDisposable
    {
        void SetPreferences();
        string BeginSession(string filePath, QBFileMode fileMode);
        void OpenConnection2(string appId, string appName, QBXMLRPConnectionType connectionType);
        string ProcessRequest(string sessionId, string qbxml);
        void EndSession(string sessionId);
        void CloseConnection();
    }
}
