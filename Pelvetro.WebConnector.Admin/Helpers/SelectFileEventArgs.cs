/*
 * Event data whose settable FilePath starts empty, so a handler can supply the chosen file.
 */
using System;

namespace Pelvetro.WebConnector.Admin.Helpers
{
    public class SelectFileEventArgs: EventArgs
    {
        public SelectFileEventArgs()
        {
            FilePath = string.Empty;
        }
        public string FilePath { get; set; }
    }
}
