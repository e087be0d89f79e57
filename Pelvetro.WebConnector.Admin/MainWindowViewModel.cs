/*
 * Backs the main window by loading saved connections and log entries into observable collections
 * and creating one ConnectionItem per connection in the shared ConnectionList, where an
 * EditableConnection's InternalId equals its ConnectionItem's ConnectionId. The add, edit and
 * remove commands keep Items and ConnectionList in step through that id, starting, resetting or
 * stopping timers as settings change. WCEventLog events are inserted at the top of the log under a
 * lock, because they can arrive from worker threads. At startup two files are downloaded
 * asynchronously: one holds the published version and the other the application list. When the
 * main window closes, connections and log are written to files and processors and timers are
 * disposed. User-facing messages go out through DisplayMessage.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Input;
using Pelvetro.WebConnector.Admin.Model;
using Pelvetro.WebConnector.Admin.Helpers;
using Pelvetro.WebConnector.Infrastructure;
using System.Diagnostics;

namespace Pelvetro.WebConnector.Admin
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Each entry wraps one EditableConnection whose InternalId links it to the ConnectionItem
        /// with the same ConnectionId in ConnectionList.
        /// </summary>
        private ObservableCollection<ItemViewModel> _items;
        /// <summary>
        /// Changed from worker threads through HandleEventLogged, so every change to it takes
        /// _logCollectionSync.
        /// </summary>
        private ObservableCollection<LogViewModel> _logItems;
        private ItemViewModel _currentItem;
        private ItemViewModel _selectedItem;
        /// <summary>
        /// The connection being built by AddItemCommand; it only joins Items when the dialog
        /// returns true.
        /// </summary>
        private ItemViewModel _itemToAdd;
        private ICommand _removeItemCommand;
        private ICommand _addItemCommand;
        private ICommand _clearEventLogCommand;
        private ICommand _editItemCommand;
        private ICommand _showHelpCommand;
        /// <summary>
        /// A single request processor is handed to every ItemViewModel and every dialog director,
        /// and it is disposed when the window closes.
        /// </summary>
        private RequestProcessor requestProcessor;
        private ResponseProcessor responseProcessor;
        /// <summary>
        /// Each client serves one download and is disposed in its own completion handler.
        /// </summary>
        private WebClient wcVer;
        private WebClient wcAppList;
        private string _appVersion;
        /// <summary>
        /// Becomes true once the downloaded application list file is found on disk.
        /// </summary>
        private bool _appListAvailable;        

        public event EventHandler<MessageEventArgs> DisplayMessage;

        // capture result of dialog coming from the view
        public bool UserMessageResponse { get; set; }

        /// <summary>
        /// Used both by the code here and by WPF's collection synchronization for _logItems, so UI
        /// reads and worker-thread writes exclude each other.
        /// </summary>
        private readonly object _logCollectionSync = new object();

        // conscturtor to initialize the items list with data and create connection timers

        public MainWindowViewModel()
        {
            // An exception here ends all remaining setup and is shown with its full text, stack
            // trace included.
            try
            {
                this._appListAvailable = false;

                UserMessageResponse = false;
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                this.CloseWindowCommand = new RelayCommand<ICloseable>(this.CloseWindow);

                // create initial root models

                var items = new EditableConnections();
                // Each connection produced by EditableConnections is wrapped in its own
                // ItemViewModel.
                Items = new ObservableCollection<ItemViewModel>
                (
                    items.Select(connection => new ItemViewModel { Item = connection }).ToList()
                );

                var logData = new LogData(true);
                LogItems = new ObservableCollection<LogViewModel>
                (
                    logData.Select(logItm => new LogViewModel { LogItem = logItm }).ToList()
                );

                // required to allow updating of the view from the worker threads
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    BindingOperations.EnableCollectionSynchronization(this._logItems, this._logCollectionSync)));

                // Subscribed only after LogItems exists, since HandleEventLogged writes straight
                // into _logItems.
                WCEventLog.EventLogged += this.HandleEventLogged;
                
                requestProcessor = new RequestProcessor(false);
                responseProcessor = new ResponseProcessor(false);
                
                // The id returned by ScheduleConnection is written back to InternalId; it is
                // Guid.Empty when scheduling failed.
                foreach (var itm in Items)
                {
                    itm.Item.InternalId = this.ScheduleConnection(itm.Item);
                    itm.RqProcessor = requestProcessor;
                }

                // Subscribed once the connections and the log are built, so closing always has them
                // to write. If Application.Current.MainWindow is null the exception reaches the outer
                // catch, the downloads below do not start and nothing is written back on close.
                Application.Current.MainWindow.Closing += new CancelEventHandler(this.MainWindow_Closing);

                // Both downloaded files land in this folder under local application data, so it is
                // created first and DownloadFileAsync has a target directory.
                string localAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                if (!Directory.Exists(Path.Combine(localAppDataFolder, Constants.WCFolderName)))
                {
                    Directory.CreateDirectory(Path.Combine(localAppDataFolder, Constants.WCFolderName));
                }

                // When this setting equals WCDevEnvSignifier, ignoring case, both downloads use
                // test addresses instead of the production constants.
                string environmentVar = ConfigurationManager.AppSettings.Get("Environment");
                
                // check for new version
                try
                {
                    // Has its own try so a failing version check does not stop the application
                    // list download below.
                    this.wcVer = new WebClient();
                    Uri verURI = new Uri(Constants.WCVerDownloadURLProd);
                    string verFile = Path.Combine(localAppDataFolder, Constants.WCFolderName, Constants.WCVerFileName);

                    if (!String.IsNullOrWhiteSpace(environmentVar) && environmentVar.Equals(Constants.WCDevEnvSignifier, StringComparison.InvariantCultureIgnoreCase))
                    {
                        verURI = new Uri("https://resources-test.vendor.example/ver.dat");     // TEST
                    }

                    this.wcVer.DownloadFileCompleted += new AsyncCompletedEventHandler(this.DownloadVerFileCompleted);
                    // Returns at once; DownloadVerFileCompleted runs when the transfer ends,
                    // whether it succeeded or not.
                    this.wcVer.DownloadFileAsync(verURI, verFile);
                }
                catch (Exception ver_ex)
                {
                    this.OnDisplayMessage("Attempt to check for new version failed: " + ver_ex.Message,"Error", MessageType.Error);
                }

                // update the list of connected applications
                try
                {
                    // Its own client, so this download runs alongside the version download and has
                    // a separate completion handler.
                    this.wcAppList = new WebClient();

                    Uri appListURI = new Uri(Constants.WCAppListDownloadURLProd);
                    string appListFile = Path.Combine(localAppDataFolder, Constants.WCFolderName, Constants.WCAppListFileName);

                    if (!String.IsNullOrWhiteSpace(environmentVar) && environmentVar.Equals(Constants.WCDevEnvSignifier, StringComparison.InvariantCultureIgnoreCase))
                    {
                        appListURI = new Uri("https://resources-test.vendor.example/wc_applist.dat");     // TEST
                    }

                    this.wcAppList.DownloadFileCompleted += new AsyncCompletedEventHandler(this.DownloadAppListFileCompleted);
                    this.wcAppList.DownloadFileAsync(appListURI, appListFile);
                }
                catch (Exception app_list_ex)
                {
                    this.OnDisplayMessage("Attempt to update the Connected Application list failed: " + app_list_ex.Message, "Error", MessageType.Error);
                }
            }
            catch (Exception ex)
            {
                this.OnDisplayMessage(ex.ToString(), "Error", MessageType.Error);
            }
        }

        #region Properties
        /// <summary>
        /// Each setter below raises PropertyChanged with the property name so bindings refresh;
        /// synchronization is enabled only for the LogItems collection assigned in the constructor.
        /// </summary>
        public ObservableCollection<ItemViewModel> Items
        {
            get { return _items; }
            set { _items = value; OnPropertyChanged("Items"); }
        }

        public ItemViewModel CurrentItem
        {
            get { return _currentItem; }
            set { _currentItem = value; OnPropertyChanged("CurrentItem"); }
        }

        public ItemViewModel SelectedItem
        {
            get { return _selectedItem; }
            set { _selectedItem = value; OnPropertyChanged("SelectedItem"); }
        }

        public ObservableCollection<LogViewModel> LogItems
        {
            get { return _logItems; }
            set { _logItems = value; OnPropertyChanged("LogItems"); }
        }

        public string AppVersion
        {
            get { return _appVersion; }
            set { _appVersion = value; OnPropertyChanged("AppVersion"); }
        }

        /// <summary>
        /// Receives the window as ICloseable, so the view model can close it without referencing
        /// the window type.
        /// </summary>
        public RelayCommand<ICloseable> CloseWindowCommand { get; private set; }

        #endregion

        #region ICommands
        public ICommand RemoveItemCommand
        {
            get
            {
                // The command is built on first access and reused after that.
                if (_removeItemCommand == null)
                {
                    _removeItemCommand = new RelayCommand(() => ExecuteRemoveItem(),
                        () =>
                        {
                            // Enabled only while a connection is selected.
                            if (SelectedItem != null) return true;
                            else return false;
                        });
                }

                return _removeItemCommand;
            }
        }

        public ICommand AddItemCommand
        {
            get
            {
                if (_addItemCommand == null)
                {
                    _addItemCommand = new RelayCommand(() =>
                    {
                        // A fresh item gets the shared processor before the dialog opens, so it is
                        // ready once added.
                        _itemToAdd = new ItemViewModel();
                        _itemToAdd.Item = new EditableConnection();
                        _itemToAdd.RqProcessor = requestProcessor;
                        // The dialog edits a clone, so cancelling leaves _itemToAdd untouched; the
                        // last argument is true only when Items is still empty.
                        var dlg = new EditItemDialogDirector(_itemToAdd.Item.Clone() as EditableConnection, requestProcessor, true, Items.Count == 0);

                        if (dlg.ShowDialog() == true)
                        {
                            // The dialog's result replaces the item and is then scheduled, which
                            // creates its ConnectionItem and sets InternalId to that item's
                            // ConnectionId.
                            this._itemToAdd.Item = dlg.Result.Item;
                            this._itemToAdd.Item.InternalId = this.ScheduleConnection(_itemToAdd.Item);
                            Items.Add(_itemToAdd);
                        }
                    });
                }

                return _addItemCommand;
            }
        }

        public ICommand ShowEditItemDialogCommand
        {
            get
            {
                if (_editItemCommand == null)
                {
                    _editItemCommand = new RelayCommand(() =>
                    {
                        if (SelectedItem != null)
                        {
                            // One clone is kept as the pre-edit snapshot for the comparisons
                            // below, while a second clone is handed to the dialog for editing.
                            var clonedOriginal = SelectedItem.Item.Clone() as EditableConnection;
                            var dlg = new EditItemDialogDirector(SelectedItem.Item.Clone() as EditableConnection, requestProcessor, false, false);

                            if (dlg.ShowDialog() == true)
                            {
                                this.SelectedItem.Item = dlg.Result.Item;
                                // get the related connection item

                                ConnectionItem connItm = ConnectionList.Items.Find(x =>
                                {
                                    return x.ConnectionId == this.SelectedItem.Item.InternalId;
                                });

                                if (connItm != null)
                                {
                                    bool changedScheduleIsActive = false;

                                    // Logs a pause only when IsActive went from true to false.
                                    if (clonedOriginal.IsActive != this.SelectedItem.Item.IsActive && !this.SelectedItem.Item.IsActive)
                                    {
                                        WCEventLog.LogEvent(connItm.Name, "Information", Constants.MsgConnectionTimerPause);
                                    }

                                    // A change to the minutes or the active flag resets the timer,
                                    // so going from 15 to 30 minutes restarts it even though the
                                    // connection stays active, while a name-only edit leaves the
                                    // running timer alone.
                                    if (clonedOriginal.ScheduleMinutes != this.SelectedItem.Item.ScheduleMinutes || clonedOriginal.IsActive != this.SelectedItem.Item.IsActive)
                                    {
                                        changedScheduleIsActive = true;
                                    }

                                    this.UpdateConnection(connItm, this.SelectedItem.Item, changedScheduleIsActive);
                                }
                            }
                        }
                        else
                        {
                            // Reached only if the command runs without a selection despite its
                            // CanExecute check.
                            this.OnDisplayMessage("Please select an item from the Connection list.", "No item selected", MessageType.Information);
                        }
                    },
                        () =>
                        {
                            if (SelectedItem != null) return true;
                            else return false;
                        });
                }

                return _editItemCommand;
            }
        }

        public ICommand ClearEventLogCommand
        {
            get
            {
                if (_clearEventLogCommand == null)
                {
                    _clearEventLogCommand = new RelayCommand(() =>
                    {
                        // Same lock as the worker-thread inserts in HandleEventLogged.
                        lock (_logCollectionSync)
                        {
                            LogItems.Clear();
                        }
                    });
                }

                return _clearEventLogCommand;
            }
        }

        public ICommand ShowHelpCommand
        {
            get
            {
                if (_showHelpCommand == null)
                {
                    _showHelpCommand = new RelayCommand(() =>
                    {
                        this.OpenApplicationHelp();
                    });
                }

                return _showHelpCommand;
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Copies the connection's settings into a new ConnectionItem, keeps the id and returns it.
        /// On any exception the item is not added, the error is shown and Guid.Empty is returned.
        /// </summary>
        private Guid ScheduleConnection(EditableConnection ec)
        {
            try
            {
                ConnectionItem connItm = new ConnectionItem(false);
                connItm.Name = ec.Name;
                connItm.ScheduleMinutes = ec.ScheduleMinutes;
                connItm.IsActive = ec.IsActive;
                connItm.UsePush = ec.UsePush;
                connItm.ProviderId = ec.ProviderId;
                connItm.UserName = ec.UserName;
                if (ec.SecurePassword != null)
                {
                    // Copying the SecureString gives the ConnectionItem its own instance, separate
                    // from the one held by the editable connection.
                    connItm.Password = ec.SecurePassword.Copy();
                }
                connItm.DataFilePath = ec.DataFilePath;
                // A null RequestUri throws here and ends in the catch.
                connItm.RequestURI = ec.RequestUri.AbsoluteUri;
                connItm.ConnectionId = ec.InternalId;

                // Active with zero minutes means listed but not timed: a connection with IsActive
                // true and ScheduleMinutes 0 gets no timer.
                if (ec.IsActive && ec.ScheduleMinutes > 0)
                {
                    connItm.SetConnectionTimer();
                }

                ConnectionList.Items.Add(connItm);

                return connItm.ConnectionId;
            }
            catch (Exception ex)
            {
                this.OnDisplayMessage(ex.Message, "Error", MessageType.Error);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Applies edited settings to an existing ConnectionItem while keeping its ConnectionId.
        /// When the edit has no password the old one stays.
        /// </summary>
        private void UpdateConnection(ConnectionItem connItm, EditableConnection ec, bool resetTimer)
        {
            try
            {
                connItm.Name = ec.Name;
                connItm.ScheduleMinutes = ec.ScheduleMinutes;
                connItm.IsActive = ec.IsActive;
                connItm.UsePush = ec.UsePush;
                connItm.ProviderId = ec.ProviderId;
                connItm.UserName = ec.UserName;
                if (ec.SecurePassword != null)
                {
                    connItm.Password = ec.SecurePassword.Copy();
                }
                connItm.DataFilePath = ec.DataFilePath;
                connItm.RequestURI = ec.RequestUri.AbsoluteUri;

                // Stopping first keeps the old interval from firing; the timer restarts only if
                // the connection is still active with positive minutes, so deactivating it or
                // setting 0 leaves it stopped.
                if (resetTimer)
                {
                    connItm.StopConnectionTimer(false);
                }

                if (resetTimer && ec.IsActive && ec.ScheduleMinutes > 0)
                {
                    connItm.ResetConnectionTimer();
                }
            }
            catch (Exception ex)
            {
                this.OnDisplayMessage("Failed to update connection: " + ex.Message, "Error", MessageType.Error);
            }
        }

        private void ExecuteRemoveItem()
        {
            // The answer comes back through UserMessageResponse, which is checked next; anything
            // but true keeps the connection.
            this.OnDisplayMessage(Constants.MsgConfirmDeleteConn, "Confirmation required", MessageType.Question);

            if (SelectedItem != null && SelectedItem.Item != null && UserMessageResponse == true)
            {
                // get a ref to the matching connection
                ConnectionItem connItm = ConnectionList.Items.Find(x => 
                {
                    return x.ConnectionId == this.SelectedItem.Item.InternalId;
                });

                // stop and remove the connection timer
                if (connItm != null)
                {
                    // Both timers stop before the item leaves the list and is disposed, so no tick
                    // runs against a disposed connection.
                    connItm.StopConnectionTimer(true);
                    connItm.StopRepeatCheckTimer();

                    ConnectionList.Items.Remove(connItm);
                    connItm.Dispose();
                }
                
                // remove the root item
                Items.Remove(SelectedItem);
            }
        }

        private void OpenApplicationHelp()
        {
            // the location of the document to be opened
            string url = Constants.WCHelpLinkURL;

            // open help url
            try
            {
                // Any failure to start the help target is shown as an error message.
                Process.Start(url);
            }
            catch (Exception ex)
            {
                this.OnDisplayMessage(ex.Message, "Error", MessageType.Error);
            }
        }

        /// <summary>
        /// Copies the event's source, level, timestamp and message into a new LogItem and puts it
        /// first. Once the count exceeds MaxLogEntries the last entry is dropped: with a limit of
        /// 3, the fourth insert removes the entry at the end, leaving 3.
        /// </summary>
        private void HandleEventLogged(object sender, LogItemEventArgs e)
        {
            var logDataViewItem = new LogViewModel();

            logDataViewItem.LogItem = new LogItem(e.EventItem.Source, e.EventItem.Level, e.EventItem.Timestamp, e.EventItem.Message);

            lock (_logCollectionSync)
            {
                this._logItems.Insert(0, logDataViewItem);

                if (this._logItems.Count > Constants.MaxLogEntries)
                {
                    this._logItems.Remove(this._logItems.Last());
                }
            }
        }

        private void DownloadVerFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                string localAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string localWCFile = Path.Combine(localAppDataFolder, Constants.WCFolderName, Constants.WCVerFileName);

                if (File.Exists(localWCFile))
                {
                    var webConnectorVersion = new Version(this._appVersion);

                    string verWCString = File.ReadAllText(localWCFile);

                    // Blank file content skips the comparison and shows no message.
                    if (!String.IsNullOrWhiteSpace(verWCString) && new Version(verWCString).CompareTo(webConnectorVersion) > 0)
                    {
                        this.OnDisplayMessage("A newer version of this application is available. Do you want to download the latest version?",
                            "Update available", 
                            MessageType.Navigate, 
                            Constants.WCDownloadUpdateURL);
                    }    
                }
            }
            catch (Exception ver_ex)
            {
                this.OnDisplayMessage("Attempt to check for new version failed: " + ver_ex.Message,"Error", MessageType.Error);
            }
            finally
            {
                // Runs in every case; the client is used for this one download only.
                this.wcVer.DownloadFileCompleted -= new AsyncCompletedEventHandler(this.DownloadVerFileCompleted);
                this.wcVer.Dispose();
            }
        }

        private void DownloadAppListFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                string localAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string localAppListFile = Path.Combine(localAppDataFolder, Constants.WCFolderName, Constants.WCAppListFileName);

                // Only records that the file exists; its contents are not read here.
                if (File.Exists(localAppListFile))
                {
                    this._appListAvailable = true;
                }
            }
            catch (Exception app_list_ex)
            {
                this.OnDisplayMessage("Attempt to update the Connected Application list failed: " + app_list_ex.Message, "Error", MessageType.Error);
            }
            finally
            {
                this.wcAppList.DownloadFileCompleted -= new AsyncCompletedEventHandler(this.DownloadAppListFileCompleted);
                this.wcAppList.Dispose();
            }
        }

        /// <summary>
        /// The URL parameter carries the link that Navigate messages offer; other message types
        /// leave it empty.
        /// </summary>
        private void OnDisplayMessage(String message, String caption, MessageType type, string URL = "")
        {
            // Copied to a local so an unsubscribe between the null check and the call cannot cause
            // a NullReferenceException.
            EventHandler<MessageEventArgs> handler = DisplayMessage;

            if (handler != null)
            {
                handler.Invoke(this, new MessageEventArgs(message, caption, type, URL));
            }
            else if (Application.Current != null)
            {
                // Raised while the constructor runs, before the view subscribes: the dispatcher
                // raises it once the window is built.
                Application.Current.Dispatcher.BeginInvoke((Action)(() => DisplayMessage?.Invoke(this, new MessageEventArgs(message, caption, type, URL))));
            }
        }

        /// <summary>
        /// Saves connections first, then disposes the processors and stops every timer. It
        /// unsubscribes from WCEventLog before taking the log snapshot, so no new event is inserted
        /// while it is copied. The close is never cancelled.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Connections are written in their current display order.
            var list = new EditableConnections(Items.Select(iVM => iVM.Item).ToList());
            list.WriteConnectionDataToFile();

            requestProcessor.Dispose();
            responseProcessor.Dispose();

            // clean up connection timers
            foreach (var itm in ConnectionList.Items)
            {
                itm.StopConnectionTimer(true);
                itm.Dispose();
            }

            WCEventLog.EventLogged -= this.HandleEventLogged;

            // The log is saved newest first, matching its order on screen.
            var logData = new LogData(LogItems.Select(lVM => lVM.LogItem).ToList());
            logData.WriteAllLogDataToFile();
        }

        private void CloseWindow(ICloseable window)
        {
            // A null window is ignored.
            if (window != null)
            {
                window.Close();
            }
        }

        #endregion
    }
}
