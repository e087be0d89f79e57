/*
 * Backs the dialog that adds or edits one web connector connection. Commands bound to its buttons
 * act on the shared Item, and the view listens to three events to close the window, show messages
 * and run a file picker. Saving and cancelling both end in OnRequestClose. Refreshing downloads
 * the connected application list to a local file, then DownloadAppListFileCompleted reloads
 * AppList from it and reselects the app matching Item's address. Item must be assigned before any
 * command or SelectedApp is used.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Input;

using Pelvetro.WebConnector.Admin.Helpers;
using Pelvetro.WebConnector.Admin.Model;
using Pelvetro.WebConnector.Infrastructure;

namespace Pelvetro.WebConnector.Admin
{
    public class EditItemDialogViewModel : ViewModelBase, IDialogViewModel
    {
        #region Properties

        /// <summary>
        /// Raised for both save and cancel; a listener tells them apart by IsEditComplete, which
        /// only the save command sets to true before raising it.
        /// </summary>
        public event EventHandler RequestClose;
        public event EventHandler<MessageEventArgs> DisplayMessage;
        /// <summary>
        /// The listener is expected to fill FilePath on the passed args before returning, because
        /// OnSelectFile reads it right after the handler call.
        /// </summary>
        public event EventHandler<SelectFileEventArgs> DoSelectFileDialog;

        public RequestProcessor RqProcessor { get; set; }
        public ConnectedAppData AppList { get; set; }
        public bool IsAddNew { get; set; }
        public bool IsFirst { get; set; }
        public bool UserMessageResponse { get; set; }

        private EditableConnection _item;
        public EditableConnection Item
        {
            get
            {
                return _item;
            }
            set
            {
                _item = value;
                OnPropertyChanged("Item");
            }
        }

        private ConnectedApp _selectedApp;
        public ConnectedApp SelectedApp
        {
            get
            {
                return _selectedApp;
            }
            set
            {
                // Choosing an app with a non-blank Url copies that Url into Item.RequestUri, so
                // Item must already be set; a null app or one with a blank Url leaves the address
                // as it was.
                _selectedApp = value;
                if (_selectedApp != null && !string.IsNullOrWhiteSpace(_selectedApp.Url))
                {
                    Item.RequestUri = new Uri(_selectedApp.Url);
                }
                OnPropertyChanged("SelectedApp");
            }
        }

        private bool _isEditComplete = false;
        public bool IsEditComplete
        {
            get
            {
                return _isEditComplete;
            }
            set
            {
                _isEditComplete = value;
                OnPropertyChanged("IsEditComplete");
            }
        }

        private ICommand _saveChangesCommand;
        public ICommand SaveChangesCommand
        {
            get
            {
                if (_saveChangesCommand == null)
                {
                    // Save is enabled only when DataFilePath, the RequestUri text and Name are
                    // non-blank and ScheduleMinutes is positive; for example, a fully filled item
                    // with ScheduleMinutes 0 keeps the button disabled. Executing marks the edit
                    // complete before closing, so OnRequestClose and the view treat it as a save.
                    _saveChangesCommand = new RelayCommand(
                        () => {
                            IsEditComplete = true;
                            OnRequestClose();
                        },
                        () => {
                            // check that we have entered something
                            if (!string.IsNullOrWhiteSpace(Item.DataFilePath) &&
                                !string.IsNullOrWhiteSpace(Item.RequestUri.ToString()) &&
                                !string.IsNullOrWhiteSpace(Item.Name) &&
                                (Item.ScheduleMinutes > 0))
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    );
                }

                return _saveChangesCommand;
            }
        }

        private ICommand _testConnectionCommand;
        public ICommand TestConnectionCommand
        {
            get
            {
                if (_testConnectionCommand == null)
                {
                    _testConnectionCommand = new RelayCommand(
                        () => {
                            // The path is checked again here although the can-execute test already
                            // requires it, so a direct invocation with a blank path shows a prompt
                            // instead of testing.
                            if (!string.IsNullOrWhiteSpace(Item.DataFilePath))
                            {
                                OnTestConnection(Item.DataFilePath);
                            }
                            else
                            {
                                OnDisplayMessage("Please enter a path to your Pelvetro Accounts .QBW data file.", "Missing information", MessageType.Information);
                            }
                        },
                        () => {
                            if (!string.IsNullOrWhiteSpace(Item.DataFilePath))
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    );
                }

                return _testConnectionCommand;
            }
        }

        private ICommand _cancelDialogCommand;
        public ICommand CancelDialogCommand
        {
            get
            {
                if (_cancelDialogCommand == null)
                {
                    _cancelDialogCommand = new RelayCommand(
                        () => {
                            OnRequestClose();
                        }
                    );
                }

                return _cancelDialogCommand;
            }
        }

        private ICommand _selectFileDialogCommand;
        public ICommand SelectFileDialogCommand
        {
            get
            {
                if (_selectFileDialogCommand == null)
                {
                    _selectFileDialogCommand = new RelayCommand(
                        () => {
                            OnSelectFile();
                        }
                    );
                }

                return _selectFileDialogCommand;
            }
        }

        /// <summary>
        /// True while an app list download is running; it disables RefreshAppListCommand and is
        /// cleared in the finally block of DownloadAppListFileCompleted.
        /// </summary>
        private bool _refreshInProgress;

        private ICommand _refreshAppListCommand;
        public ICommand RefreshAppListCommand
        {
            get
            {
                if (_refreshAppListCommand == null)
                {
                    _refreshAppListCommand = new RelayCommand(
                        () => {
                            OnRefreshAppList();
                        },
                        () => {
                            return (!_refreshInProgress);
                        }
                    );
                }

                return _refreshAppListCommand;
            }
        }

        /// <summary>
        /// Set only when a test connection reports Connected, and never reset within this class; it
        /// suppresses the first-connection warning in OnRequestClose.
        /// </summary>
        private bool _connectionTestedOK = false;

        #endregion

        #region Functions

        private void OnRequestClose()
        {
            // display prompt to test connection if this is a user's first connection addition, the window is being dismissed, and the tester
            // has not tested a connection
            if (IsEditComplete && IsAddNew && IsFirst && !_connectionTestedOK)
            {
                // The warning shows only for a saved, newly added, first connection with no
                // successful test. It is raised before RequestClose so it appears while the dialog
                // is still open; cancelling does not set IsEditComplete, so it skips the warning.
                OnDisplayMessage(Constants.MsgVerifyNewConnWarn, "Important", MessageType.Information);
            }

            EventHandler handler = RequestClose;

            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnDisplayMessage(string message, string caption, MessageType type, string URL = "")
        {
            EventHandler<MessageEventArgs> handler = DisplayMessage;

            if (handler != null)
            {
                handler(this, new MessageEventArgs(message, caption, type, URL));
            }
        }

        // Raise an event to open the select file dialog
        private void OnSelectFile()
        {
            EventHandler<SelectFileEventArgs> handler = DoSelectFileDialog;

            if (handler != null)
            {
                var args = new SelectFileEventArgs();
                handler(this, args);
                // A blank path, as when the picker is dismissed, leaves Item.DataFilePath
                // unchanged; with no subscriber nothing happens.
                if (!string.IsNullOrWhiteSpace(args.FilePath))
                {
                    Item.DataFilePath = args.FilePath;
                }
            }
        }

        /// <summary>
        /// Because this is async void, an exception escaping here would not reach the caller, so
        /// setup and download failures are caught below and shown as a message. The WebClient is
        /// disposed only after the awaited download finishes.
        /// </summary>
        private async void OnRefreshAppList()
        {
            using (var wcAppList = new WebClient())
            {
                try
                {
                    // Set before any other step so the refresh button is disabled while this runs;
                    // the completion handler clears it, not this method.
                    _refreshInProgress = true;

                    // local data directory
                    var localData = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

                    // The Environment app setting picks the source: a value equal to
                    // Constants.WCDevEnvSignifier, ignoring case, switches to the development
                    // list, and anything else, including a missing setting, keeps the production
                    // one.
                    var envString = ConfigurationManager.AppSettings.Get("Environment");

                    // default app list source
                    var appListSource = new Uri("https://resources-prod.example/wc_applist.dat");

                    // local app list destination
                    var fileDestination = Path.Combine(localData, Constants.WCFolderName, Constants.WCAppListFileName);

                    if (!string.IsNullOrWhiteSpace(envString) && envString.Equals(Constants.WCDevEnvSignifier, StringComparison.InvariantCultureIgnoreCase))
                    {
                        appListSource = new Uri("https://resources-dev.example/wc_applist.dat");
                    }

                    // The file is saved to the same path that ConnectedAppData.ReadDataFromFile
                    // reads, and the handler subscribed here reloads AppList from it; when the
                    // download fails, the await also throws into the catch below.
                    wcAppList.DownloadFileCompleted += DownloadAppListFileCompleted;
                    await wcAppList.DownloadFileTaskAsync(appListSource, fileDestination);
                }
                catch (Exception ex)
                {
                    OnDisplayMessage("Attempt to update the Connected Application list failed: " + ex.Message, "Error", MessageType.Error);
                }
            }

        }

        private void OnTestConnection(string filePath)
        {
            // check that our RequestProcessor is instantiated
            if (RqProcessor != null)
            {
                // The user is told before the request is sent, since the accounts program may need
                // to be open with the file loaded and may ask to approve the connection.
                OnDisplayMessage("When you click OK to this message, an attempt will be made to verify the connection to your Pelvetro Accounts .QBW company file. If this is a first " +
                    "attempt to connect to this file, please ensure you have Pelvetro Accounts open with the specified data file loaded. Pelvetro Accounts will prompt you to authorise the connection.",
                    "Preparing to verify connection.", MessageType.Information);

                RequestConnectionStatus status = (RequestConnectionStatus)RqProcessor.RunTestRequest(filePath, Item.InternalId);
                
                // The processor receives the data file path and the item's InternalId. Status
                // values other than these three produce no message, and with no RqProcessor the
                // method does nothing at all.
                switch (status)
                {
                    case RequestConnectionStatus.NotConnected:
                        OnDisplayMessage("The attempt to connect to the specified Pelvetro Accounts .QBW data file failed. If this is a first attempt to connect to this file, " +
                            "please ensure you have the .QBW file open in Pelvetro Accounts before trying again.", "Connection failed", MessageType.Error);
                        break;
                    case RequestConnectionStatus.Connected:
                        _connectionTestedOK = true;
                        OnDisplayMessage("The connection attempt was successful.", "Success!", MessageType.Information);
                        break;
                    case RequestConnectionStatus.Unavailable:
                        OnDisplayMessage("The processor is occupied or otherwise unavailable to process the verification request at this time. Please try again later.",
                            "Not available", MessageType.Information);
                        break;
                }
            }
        }

        private void DownloadAppListFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // A failed or cancelled download keeps the list as it is; OnRefreshAppList shows
                // the failure.
                if (e.Error != null || e.Cancelled)
                {
                    return;
                }

                // Cleared first because ReadDataFromFile appends to the collection rather than
                // replacing it.
                AppList.Clear();
                AppList.ReadDataFromFile();

                // query our applist for matches with URI in the connection being edited
                if (!string.IsNullOrWhiteSpace(Item.RequestUri.ToString()))
                {
                    // Matching compares each app Url with the RequestUri string, ignoring case. No
                    // match sets SelectedApp to null, while a match writes its Url back into
                    // Item.RequestUri through the SelectedApp setter.
                    SelectedApp = AppList.FirstOrDefault(x => x.Url.Equals(Item.RequestUri.ToString(), StringComparison.InvariantCultureIgnoreCase));
                }
            }
            catch (Exception ex)
            {
                OnDisplayMessage("Attempt to refresh the Connected Application list failed: " + ex.Message, "Error", MessageType.Error);
            }
            finally
            {
                // Runs on success, failure and early return alike, so the refresh command is
                // re-enabled once this handler runs; InvalidateRequerySuggested makes WPF re-run
                // the can-execute checks to reflect that.
                _refreshInProgress = false;
                // fire Command Requery events to indicate possible change to state (button disabled/enabled, etc) due to the task finishing
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        #endregion
    }
}
