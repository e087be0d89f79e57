/*
 * Contract for a dialog view model: it raises events to show messages, pick a file or close, and
 * exposes flags for edit completion and the user's answer to a message.
 */
using Pelvetro.WebConnector.Admin.Helpers;
using System;

namespace Pelvetro.WebConnector.Admin
{
    public interface IDialogViewModel
    {
        event EventHandler<MessageEventArgs> DisplayMessage;

        event EventHandler<SelectFileEventArgs> DoSelectFileDialog;

        event EventHandler RequestClose;

        bool IsEditComplete { get; set; }
        bool UserMessageResponse { get; set; }
    }
}
