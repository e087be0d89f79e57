using System;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using Pelvetro.WebConnector.Infrastructure.Contracts;

namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// Represents a single Quickbooks host connection
    /// </summary>
    public class ConnectionItem : IDisposable
    {
        /// <summary>
        /// Trackable custom connection identifier
        /// </summary>
        public Guid ConnectionId;

        private Timer connectionTimer;

        private Timer repeatCheckTimer;

        private bool allowExecution;

        private bool isExecuting;

        private DateTime nextScheduled;

        private bool useWindowsLog;

        private string hostState;

        private bool isRepeat;

        /// <summary>
        /// Constructor method
        /// </summary>
        public ConnectionItem(bool useWinLog)
        {
            this.allowExecution = true;
            this.isExecuting = false;
            this.useWindowsLog = useWinLog;
            this.ConnectionId = Guid.NewGuid();
            this.UsePush = false;
            this.ProviderId = "";
            this.hostState = "";
            this.isRepeat = false;
            this.SetRepeatCheckTimer();
        }

        /// <summary>
        /// Simple display name for the connection
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Number of minutes between communications
        /// </summary>
        public int ScheduleMinutes { get; set; }

        /// <summary>
        /// Host is activated or paused
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Username for authentication
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Password for authentication
        /// </summary>
        public SecureString Password { get; set; }

        /// <summary>
        /// Base URL for communication requests
        /// </summary>
        public string RequestURI { get; set; }

        /// <summary>
        /// Full local file path and file name to the Quickbooks data file
        /// </summary>
        public string DataFilePath { get; set; }

        /// <summary>
        /// Quickbooks host-assigned connector id
        /// </summary>
        public string ProviderId { get; set; }

        /// <summary>
        /// Host to RWC communication indicator
        /// </summary>
        public bool UsePush { get; set; }

        /// <summary>
        /// Initialise the timer based on the schedule
        /// </summary>
        public void SetConnectionTimer()
        {
            if (this.connectionTimer == null)
            {
                this.connectionTimer = new Timer();

                // Hook up the Elapsed event for the timer
                this.connectionTimer.Elapsed += this.OnConnectionTimedEvent;
            }

            this.connectionTimer.Interval = Convert.ToDouble(this.ScheduleMinutes * 60000);

            this.connectionTimer.AutoReset = false;
            this.allowExecution = true;

            // Start the timer for host communication
            this.connectionTimer.Start();
            this.nextScheduled = DateTime.Now.AddMinutes(Convert.ToDouble(this.ScheduleMinutes));
            WCEventLog.LogEvent(this.Name, "Information", Constants.MsgConnectionTimerInit, this.useWindowsLog);
        }

        /// <summary>
        /// Restart the connection timer
        /// </summary>
        public void ResetConnectionTimer()
        {
            try
            {
                this.allowExecution = false;

                // skip the reset while connection execution is in progress
                if (!this.isExecuting)
                {
                    if (this.connectionTimer != null)
                    {
                        this.connectionTimer.Stop();
                        this.connectionTimer.Interval = Convert.ToDouble(this.ScheduleMinutes * 60000);
                        this.connectionTimer.Start();
                        this.nextScheduled = DateTime.Now.AddMinutes(Convert.ToDouble(this.ScheduleMinutes));
                        WCEventLog.LogEvent(this.Name, "Information", Constants.MsgConnectionTimerReInit, this.useWindowsLog);
                    }
                    else
                    {
                        // a connection that was paused when it was scheduled has no timer yet
                        this.SetConnectionTimer();
                    }
                }
            }
            finally
            {
                this.allowExecution = true;
            }
        }

        /// <summary>
        /// Stop the connection timer
        /// </summary>
        /// <param name="logEvt">Whether or not to write an event log entry</param>
        public void StopConnectionTimer(bool logEvt = true)
        {
            this.allowExecution = false;

            // stop timer if running
            if (this.connectionTimer != null)
            {
                if (this.connectionTimer.Enabled)
                {
                    this.connectionTimer.Stop();
                    if (logEvt)
                    {
                        WCEventLog.LogEvent(this.Name, "Information", Constants.MsgConnectionTimerStop, this.useWindowsLog);
                    }
                }
            }
        }

        /// <summary>
        /// Callback method to execute on timer elapsing
        /// </summary>
        /// <param name="source">Scheduler timer object</param>
        /// <param name="e">Scheduler timer event object</param>
        private async void OnConnectionTimedEvent(object source, ElapsedEventArgs e)
        {
            if (this.allowExecution)
            {
                try
                {
                    this.isExecuting = true;
                    this.connectionTimer.Stop();
                    if (!string.IsNullOrWhiteSpace(this.RequestURI))
                    {
                        // Host requested new communication
                        var connEvt = await HttpClients.WCRequestInit(this.Name, this.RequestURI, this.ProviderId, this.UserName, this.Password, this.hostState, this.useWindowsLog);

                        if (connEvt != null)
                        {
                            // Get XML request from host and enqueue it if required
                            connEvt.ConnectionName = this.Name;
                            connEvt.DataFilePath = this.DataFilePath;
                            connEvt.ConnectionId = this.ConnectionId;
                            connEvt.CredentialA = this.UserName;
                            connEvt.CredentialB = this.Password;
                            connEvt.ProviderId = this.ProviderId;
                            connEvt.IsRepeat = this.isRepeat;
                            string resetTimerSignal = "ResetTimer:";
                            if (!string.IsNullOrWhiteSpace(connEvt.QBXMLRequest) && connEvt.QBXMLRequest.StartsWith(resetTimerSignal) && connEvt.QBXMLRequest.Length > resetTimerSignal.Length)
                            {
                                if (int.TryParse(connEvt.QBXMLRequest.Substring(resetTimerSignal.Length), out int retryMinutes) && retryMinutes > 0)
                                {
                                    // add connection to repeat check dictionary for next schedule cycle
                                    var rc = new ConnectionConfig(retryMinutes, "");
                                    RepeatConnectionCollection._Dictionary.TryAdd(this.ConnectionId, rc);
                                    var logmsg = string.Format(Constants.MsgSchedCommsSignalRetry, retryMinutes);
                                    WCEventLog.LogEvent(this.Name, "Information", logmsg, this.useWindowsLog);
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(connEvt.DataFilePath) && !string.IsNullOrWhiteSpace(connEvt.ResponseURI))
                            {
                                if (string.IsNullOrWhiteSpace(connEvt.QBXMLRequest))
                                {
                                    WCEventLog.LogEvent(this.Name, "Information", Constants.MsgSchedCommsNoRequest, this.useWindowsLog);
                                }
                                else
                                {
                                    if (connEvt.QBXMLRequest.Equals("Error"))
                                    {
                                        WCEventLog.LogEvent(this.Name, "Error", Constants.MsgSchedCommsHttpClientError, this.useWindowsLog);
                                    }
                                    else
                                    {
                                        // write to event log to confirm data received is of qbxml format
                                        if (connEvt.QBXMLRequest.Length > 5 && string.Compare(connEvt.QBXMLRequest.Substring(0, 5), "<?xml") == 0)
                                        {
                                            RequestQueue.EnqueueRequest(connEvt);
                                            WCEventLog.LogEvent(this.Name, "Information", Constants.MsgSchedCommsRequestReceived, this.useWindowsLog);
                                        }
                                        else
                                        {
                                            WCEventLog.LogEvent(this.Name, "Error", Constants.MsgSchedCommsRequestInvalid, this.useWindowsLog);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (connEvt.QBXMLRequest.Equals("Error"))
                                {
                                    WCEventLog.LogEvent(this.Name, "Error", Constants.MsgSchedCommsHttpClientError, this.useWindowsLog);
                                }
                                else
                                {
                                    // log an error if communication did not specify return URL and/or company file path for test
                                    WCEventLog.LogEvent(this.Name, "Error", Constants.MsgSchedCommsMissingParams, this.useWindowsLog);
                                }
                            }
                        }
                        else
                        {
                            WCEventLog.LogEvent(this.Name, "Error", Constants.MsgSchedCommsHttpClientError, this.useWindowsLog);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WCEventLog.LogEvent(this.Name, "Error", ex.Message, this.useWindowsLog);
                }
                finally
                {
                    this.connectionTimer.Interval = Convert.ToDouble(this.ScheduleMinutes * 60000);

                    // StopConnectionTimer and Dispose clear allowExecution, so a request that was
                    // still awaited does not restart a stopped or disposed timer.
                    if (this.IsActive && this.allowExecution)
                    {
                        this.connectionTimer.Start();
                    }

                    this.nextScheduled = DateTime.Now.AddMinutes(Convert.ToDouble(this.ScheduleMinutes));
                    this.hostState = "";
                    this.isExecuting = false;
                    this.isRepeat = false;
                }
            }
        }

        /// <summary>
        /// Initialise the repeat timer
        /// </summary>
        private void SetRepeatCheckTimer()
        {
            this.repeatCheckTimer = new Timer(2000);

            // Hook up the Elapsed event for the timer
            this.repeatCheckTimer.Elapsed += this.OnRepeatCheckTimedEvent;

            this.repeatCheckTimer.AutoReset = false;

            // Start the repeat check timer
            this.repeatCheckTimer.Start();
        }

        /// <summary>
        /// Stop the repeat check timer. This method to be called before application exit
        /// </summary>
        public void StopRepeatCheckTimer()
        {
            if (this.repeatCheckTimer != null)
            {
                this.repeatCheckTimer.Stop();
            }
        }

        /// <summary>
        /// Callback method to execute on repeat timer elapsing
        /// </summary>
        /// <param name="source">Scheduler timer object</param>
        /// <param name="e">Scheduler timer event object</param>
        private void OnRepeatCheckTimedEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                this.repeatCheckTimer.Stop();

                // check whether this connection has been registered in the repeat connections dictionary;
                // while a communication runs the entry waits, as nextScheduled is set when it ends
                if (!this.isExecuting && RepeatConnectionCollection._Dictionary.TryRemove(this.ConnectionId, out ConnectionConfig rc))
                {
                    // reset timer only if time ahead of next schedule
                    if (DateTime.Now.AddMinutes(Convert.ToDouble(rc.RetryInMinutes + 1)) < this.nextScheduled && this.connectionTimer != null)
                    {
                        this.connectionTimer.Stop();
                        this.connectionTimer.Interval = Convert.ToDouble(500 + (rc.RetryInMinutes * 60000));

                        // set hostState if applicable
                        this.hostState = rc.HostState;

                        // set repeat flag if zero minutes specified
                        if (rc.RetryInMinutes == 0)
                        {
                            this.isRepeat = true;
                        }

                        this.connectionTimer.Start();
                    }
                }
            }
            finally
            {
                this.repeatCheckTimer.Start();
            }
        }

        /// <summary>
        /// Encrypt password for local storage
        /// </summary>
        /// <returns>Encrypted password</returns>
        public byte[] ProtectPass()
        {
            try
            {
                return ProtectedData.Protect(Encoding.UTF8.GetBytes(new NetworkCredential(string.Empty, this.Password).Password), Constants.AdditionalEntropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Unprotect locally encrypted password
        /// </summary>
        /// <param name="encryptedPass">Encrypted password</param>
        public void UnprotectPass(byte[] encryptedPass)
        {
            try
            {
                SecureString password = new SecureString();
                if (encryptedPass.Length > 0)
                {
                    char[] clearText = Encoding.UTF8.GetChars(ProtectedData.Unprotect(encryptedPass, Constants.AdditionalEntropy, DataProtectionScope.LocalMachine));
                    foreach (char c in clearText)
                    {
                        password.AppendChar(c);
                    }

                    Array.Clear(clearText, 0, clearText.Length);
                }

                this.Password = password;
            }
            catch (CryptographicException)
            {
                // ignore, scenario if user logged in on different machine and data file copied over, and managed to dodge file ACLs
            }
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
            this.allowExecution = false;

            // Remove the scheduler timer event handler
            if (this.connectionTimer != null)
            {
                this.connectionTimer.Stop();
                this.connectionTimer.Elapsed -= this.OnConnectionTimedEvent;
                this.connectionTimer.Dispose();
            }

            // Remove the repeat check timer event handler
            if (this.repeatCheckTimer != null)
            {
                this.repeatCheckTimer.Stop();
                this.repeatCheckTimer.Elapsed -= this.OnRepeatCheckTimedEvent;
                this.repeatCheckTimer.Dispose();
            }
        }
    }
}
