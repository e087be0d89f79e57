/*
 * Carries the text, caption, kind and optional URL of a message that a view model asks its view to
 * show; all four values are fixed at construction.
 */
using System;

namespace Pelvetro.WebConnector.Admin.Helpers
{
    public class MessageEventArgs : EventArgs
    {
        public string Message { get; private set; }
        public string Caption { get; private set; }
        public MessageType Type { get; private set; }
        public string URL { get; private set; }

        public MessageEventArgs(string message, string caption, MessageType type, string url)
        {
            Message = message;
            Caption = caption;
            Type = type;
            URL = url;
        }
    }
}
