using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;


namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// Drains RequestQueue on a two-second one-shot timer and runs each request through a single
    /// SDK connection and session, which it reuses across requests for the same file and
    /// connection. At most one session is open at a time; the three session fields and the ticket
    /// are set and cleared together.
    /// </summary>
    public class RequestProcessor : IDisposable
    {
        private System.Timers.Timer processTimer;
        private System.Timers.Timer intervalTimer;
        private bool allowProcessExecution;
        private bool useWindowsLog;

        private bool connectionOpen;
        private bool sessionBegun;
        /// <summary>
        /// Set by the interval timer, cleared whenever a request is processed or tested; while
        /// false, a repeat request for the current session keeps that session open.
        /// </summary>
        private bool repeatIntervalElapsed;
        private string sessionQBWPath;
        private Guid sessionConnectionId;
        private string ticket;
        private RASDKWrapper raSDK;
        /// <summary>
        /// Held by a timer pass and by a test request while either uses the SDK fields.
        /// </summary>
        private readonly object sdkSync = new object();

        public RequestProcessor(bool useWinLog)
        {
            this.allowProcessExecution = true;
            this.useWindowsLog = useWinLog;

            this.connectionOpen = false;
            this.sessionBegun = false;
            this.repeatIntervalElapsed = false;
            this.sessionQBWPath = "";
            this.sessionConnectionId = Guid.Empty;
            this.ticket = "";
            this.raSDK = null;

            this.SetProcessTimer();
            this.SetIntervalTimer();
        }

        // instantiate the timer
        private void SetProcessTimer()
        {
            // Create a timer with a two second interval.
            this.processTimer = new System.Timers.Timer(2000);

            // Hook up the Elapsed event for the timer. 
            this.processTimer.Elapsed += OnProcessTimedEvent;

            // autoreset must be false because the timed elapsed event handler must wait until 
            // the connection communicates back to the host before it raises again.
            this.processTimer.AutoReset = false;

            this.processTimer.Start();
        }

        // instantiate the repeated communications interval timer
        private void SetIntervalTimer()
        {
            // Create a repeat communication interval timer with a 30 second interval.
            this.intervalTimer = new System.Timers.Timer(30000);

            // Hook up the Elapsed event for the timer. 
            this.intervalTimer.Elapsed += OnIntervalTimedEvent;

            // autoreset must be false because the timed elapsed event handler does not run again until the connection configuration indicates it has to execute
            this.intervalTimer.AutoReset = false;
        }

        /// <summary>
        /// Clears allowProcessExecution first so that an Elapsed event already queued on another
        /// thread returns without work instead of restarting the timer.
        /// </summary>
        public void StopProcessTimer()
        {
            this.allowProcessExecution = false;
            this.processTimer.Stop();
        }

        public void Dispose()
        {
            if (this.processTimer != null)
            {
                this.processTimer.Stop();
                this.processTimer.Elapsed -= OnProcessTimedEvent;
                this.processTimer.Dispose();
            }

            if (this.intervalTimer != null)
            {
                this.intervalTimer.Stop();
                this.intervalTimer.Elapsed -= OnIntervalTimedEvent;
                this.intervalTimer.Dispose();
            }

            if (this.raSDK != null)
            {
                // The session is ended before the connection is closed, and both happen before the
                // wrapper is disposed; the same order is kept everywhere the SDK is torn down.
                try
                {
                    if (this.sessionBegun)
                    {
                        this.raSDK.EndSession(this.ticket);
                        this.sessionBegun = false;
                        this.sessionQBWPath = "";
                        this.sessionConnectionId = Guid.Empty;
                        this.ticket = "";
                    }

                    if (this.connectionOpen)
                    {
                        this.raSDK.CloseConnection();
                        this.connectionOpen = false;
                    }
                }
                catch (Exception)
                {
                    // An accounting application that has gone away takes its session and connection
                    // with it; they are cleared here so that the next request opens them afresh.
                    this.sessionBegun = false;
                    this.sessionQBWPath = "";
                    this.sessionConnectionId = Guid.Empty;
                    this.ticket = "";
                    this.connectionOpen = false;
                }

                this.raSDK.Dispose();
                this.raSDK = null;
            }
        }


        /// <summary>
        /// Returns 1 when a CompanyQuery against filePath reports statusCode 0, 0 on any failure
        /// (the error text is kept only in a local), and 2 when processing is stopped or the
        /// process timer is not running, which also covers an OnProcessTimedEvent pass in progress
        /// because that handler stops the timer.
        /// </summary>
        public int RunTestRequest(string filePath, Guid connId)
        {
            int returnVal = (int)RequestConnectionStatus.NotConnected;
            string responseMessage = string.Empty;
            string queryRequest = "<?xml version=\"1.0\"?><?qbxml version=\"6.1\"?><QBXML><QBXMLMsgsRq onError=\"continueOnError\"><CompanyQueryRq/></QBXMLMsgsRq></QBXML>";

            // Enabled is checked so the test does not run while the timer handler holds the SDK
            // between its Stop and Start; the lock covers a handler that starts after that check.
            if (this.processTimer != null && this.allowProcessExecution && this.processTimer.Enabled && System.Threading.Monitor.TryEnter(this.sdkSync))
            {
                try
                {
                    this.processTimer.Stop();
                    this.intervalTimer.Stop();

                    // check instance of RASDKWrapper and if necessary create it
                    if (this.raSDK == null)
                    {
                        this.raSDK = new RASDKWrapper();

                        this.raSDK.OpenConnection2("", "Pelvetro Web Connector", QBXMLRP2Lib.QBXMLRPConnectionType.localQBD);
                        this.connectionOpen = true;
                        this.sessionBegun = false;
                        this.sessionQBWPath = "";
                        this.sessionConnectionId = Guid.Empty;
                        this.ticket = "";
                    }
                    else if (!this.connectionOpen)
                    {
                        this.raSDK.OpenConnection2("", "Pelvetro Web Connector", QBXMLRP2Lib.QBXMLRPConnectionType.localQBD);
                        this.connectionOpen = true;
                    }

                    // check if the SDK session is open or if the open session is not the one required for the event request
                    if (!this.sessionBegun || (this.sessionBegun && !filePath.Equals(this.sessionQBWPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        // end the current session if it exists or is not required - normally only occurs if there are multiple connections for the same company file
                        if (this.sessionBegun)
                        {
                            // EndSession needs the ticket of the open session; without it the old
                            // session cannot be released and a second one cannot be started.
                            if (string.IsNullOrEmpty(this.ticket))
                            {
                                throw new Exception("Unable to end current open SDK session due to invalid session ticket.");
                            }

                            this.raSDK.EndSession(this.ticket);
                            this.sessionBegun = false;
                            this.sessionQBWPath = "";
                            this.sessionConnectionId = Guid.Empty;
                            this.ticket = "";
                        }

                        // start the SDK session
                        var tokenTask = Task.Run(() => this.raSDK.BeginSession(filePath, QBXMLRP2Lib.QBFileMode.qbFileOpenDoNotCare));
                        TimeSpan timeout = TimeSpan.FromMilliseconds(30000);
                        if (!tokenTask.Wait(timeout))
                        {
                            this.ReleaseAfterBeginSession(tokenTask);
                            throw new Exception("BeginSession timeout.");
                        }

                        this.ticket = tokenTask.Result;
                        // An empty ticket leaves sessionBegun false, and the check before
                        // ProcessRequest then throws.
                        if (!string.IsNullOrEmpty(this.ticket))
                        {
                            this.sessionBegun = true;
                            this.sessionQBWPath = filePath;
                            this.sessionConnectionId = connId;
                        }
                    }

                    // process the event request only if ticket is usable
                    if (!string.IsNullOrEmpty(this.ticket))
                    {
                        responseMessage = this.raSDK.ProcessRequest(this.ticket, queryRequest);
                    }
                    else
                    {
                        throw new Exception("Invalid session ticket.");
                    }

                    // check the status code of the response message if it is not empty
                    if (!string.IsNullOrEmpty(responseMessage))
                    {
                        // GetStatusCodeFromQBXML returns 1010 or 1000 when no single
                        // CompanyQueryRs status can be read, so only a real status of 0 counts as
                        // success.
                        if (GetStatusCodeFromQBXML(responseMessage, "CompanyQuery") == 0)
                        {
                            returnVal = (int)RequestConnectionStatus.Connected;
                        }
                    }
                }
                catch (AggregateException e)
                {
                    // Task.Wait wraps a failure inside BeginSession in an AggregateException; each
                    // inner exception overwrites responseMessage, so the last one wins.
                    e.Handle(x =>
                    {
                        responseMessage = "Processing exception: " + string.Format("0x{0:X8}", x.HResult) + "|" + x.Message;
                        return true;
                    });
                }
                catch (Exception ex)
                {
                    responseMessage = "Processing exception: " + string.Format("0x{0:X8}", ex.HResult) + "|" + ex.Message;
                }
                finally
                {
                    // close the COM connections in the finally block to be sure it happens
                    if (this.raSDK != null)
                    {
                        try
                        {
                            if (this.sessionBegun)
                            {
                                this.raSDK.EndSession(this.ticket);
                                this.sessionBegun = false;
                                this.sessionQBWPath = "";
                                this.sessionConnectionId = Guid.Empty;
                                this.ticket = "";
                            }

                            if (this.connectionOpen)
                            {
                                this.raSDK.CloseConnection();
                                this.connectionOpen = false;
                            }
                        }
                        catch (Exception)
                        {
                            // An accounting application that has gone away takes its session and
                            // connection with it; they are cleared here so that the next request
                            // opens them afresh.
                            this.sessionBegun = false;
                            this.sessionQBWPath = "";
                            this.sessionConnectionId = Guid.Empty;
                            this.ticket = "";
                            this.connectionOpen = false;
                        }

                        this.raSDK.Dispose();
                        this.raSDK = null;
                    }

                    // restart the process timer
                    this.processTimer.Start();
                    // Clearing the flag gives the next repeat request a fresh interval before its
                    // session is rotated.
                    this.repeatIntervalElapsed = false;
                    System.Threading.Monitor.Exit(this.sdkSync);
                }

                return returnVal;
            }
            else
            {
                // processing is not currently allowed
                return (int)RequestConnectionStatus.Unavailable;
            }
        }

        /// <summary>
        /// Runs one queued request per tick. Rotation ends the session unless the request is a
        /// repeat for the same file and connection and the repeat interval has not yet elapsed.
        /// </summary>
        private void OnProcessTimedEvent(Object source, ElapsedEventArgs e)
        {
            string seSource = "Unknown";
            bool doProcess = false;

            if (this.allowProcessExecution)
            {
                System.Threading.Monitor.Enter(this.sdkSync);
                try
                {
                    // AutoReset is false, and the handler stops the timer explicitly so
                    // RunTestRequest sees Enabled false while this pass runs.
                    this.processTimer.Stop();

                    // only run SDK process operations if there is an event request queued
                    if (!RequestQueue._Queue.IsEmpty)
                    {
                        if (RequestQueue.TryDequeueRequest(out ConnectionEvent connectionEvent))
                        {
                            // stop the repeat communication interval timer
                            this.intervalTimer.Stop();
                            doProcess = true;

                            // rotate the SDK connection session if the next request in the queue is not for the connection that started the current SDK session.
                            // this is important because it ensures a different connection config will have an opportunity to talk to QBD
                            if (this.raSDK != null && this.sessionBegun)
                            {
                                if (!connectionEvent.DataFilePath.Equals(this.sessionQBWPath, StringComparison.OrdinalIgnoreCase)
                                    || !connectionEvent.ConnectionId.Equals(this.sessionConnectionId)
                                    || (connectionEvent.IsRepeat == false) || (connectionEvent.IsRepeat == true && this.repeatIntervalElapsed == true))
                                {
                                    try
                                    {
                                        this.raSDK.EndSession(this.ticket);
                                        this.sessionBegun = false;
                                        this.sessionQBWPath = "";
                                        this.sessionConnectionId = Guid.Empty;
                                        this.ticket = "";

                                        if (this.connectionOpen)
                                        {
                                            this.raSDK.CloseConnection();
                                            this.connectionOpen = false;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // An accounting application that has gone away takes its
                                        // session and connection with it; they are cleared here so
                                        // that the next request opens them afresh.
                                        this.sessionBegun = false;
                                        this.sessionQBWPath = "";
                                        this.sessionConnectionId = Guid.Empty;
                                        this.ticket = "";
                                        this.connectionOpen = false;
                                    }

                                    this.raSDK.Dispose();
                                    this.raSDK = null;

                                    // Sleep if the rotation occurs so that QBD has time to release the session
                                    System.Threading.Thread.Sleep(2000);
                                }
                            }

                            // set the source name for the response event to use
                            seSource = connectionEvent.ConnectionName;

                            // ensure there is an event request to run through the SDK
                            if (!String.IsNullOrWhiteSpace(connectionEvent.QBXMLRequest) && !String.IsNullOrWhiteSpace(connectionEvent.DataFilePath))
                            {
                                DoRASDKConnection(connectionEvent);
                            }

                            // enqueue the response - if there was a response to save
                            if (!String.IsNullOrWhiteSpace(connectionEvent.QBXMLResponse))
                            {
                                ResponseQueue.EnqueueRequest(connectionEvent);
                            }
                        }
                    }
                    else
                    {
                        // if we run out of events then check if the interval timer has elapsed and the session is still open - then close it for this connection to give any other pending connection a chance to work.
                        if (this.repeatIntervalElapsed && this.sessionBegun && this.raSDK != null)
                        {
                            try
                            {
                                this.raSDK.EndSession(this.ticket);
                                this.sessionBegun = false;
                                this.sessionQBWPath = "";
                                this.sessionConnectionId = Guid.Empty;
                                this.ticket = "";

                                if (this.connectionOpen)
                                {
                                    this.raSDK.CloseConnection();
                                    this.connectionOpen = false;
                                }
                            }
                            catch (Exception)
                            {
                                // An accounting application that has gone away takes its session
                                // and connection with it; they are cleared here so that the next
                                // request opens them afresh.
                                this.sessionBegun = false;
                                this.sessionQBWPath = "";
                                this.sessionConnectionId = Guid.Empty;
                                this.ticket = "";
                                this.connectionOpen = false;
                            }

                            this.raSDK.Dispose();
                            this.raSDK = null;
                        }
                    }

                    // The return still runs the finally block, which restarts the timer.
                    return;
                }
                catch (Exception x)
                {
                    WCEventLog.LogEvent(seSource, "Error", "Request processor exception: " + x.Message, this.useWindowsLog);
                }
                finally
                {
                    // The timer is restarted on every path, including after an exception, so
                    // polling never stops unless allowProcessExecution is false.
                    this.processTimer.Start();

                    // if doProcess is true that means something was dequeued - and it was attempted (whether or not an exception occured) therefore reset the startup flag 
                    // so the repeat communication interval timer can be started.
                    if (doProcess)
                    {
                        this.repeatIntervalElapsed = false;
                        // The 30-second interval is counted from the end of the last processed
                        // request.
                        this.intervalTimer.Start();
                    }

                    System.Threading.Monitor.Exit(this.sdkSync);
                }
            }
        }

        /// <summary>
        /// Runs once per Start because AutoReset is false; the flag stays true until the next
        /// processed request clears it.
        /// </summary>
        private void OnIntervalTimedEvent(Object source, ElapsedEventArgs e)
        {
            // if the timer has elapsed a single time it is fine to run in a repeat communication scenario - so this boolean just ensures that it has elapsed at least once
            this.repeatIntervalElapsed = true;
        }

        // handles the Request Authentication and Session authentication
        private void DoRASDKConnection(ConnectionEvent evt)
        {
            bool errorOccurred = false;

            try
            {
                // check instance of RASDKWrapper and if necessary create it
                if (this.raSDK == null)
                {
                    this.raSDK = new RASDKWrapper();
                }

                // open the connection if it is not already open
                if (!this.connectionOpen)
                {
                    this.raSDK.OpenConnection2("", "Pelvetro Web Connector", QBXMLRP2Lib.QBXMLRPConnectionType.localQBD);
                    this.connectionOpen = true;
                }

                // begin a new session for processing the request - but only if a session is not already open			
                if (!this.sessionBegun)
                {
                    var tokenTask = Task.Run(() => this.raSDK.BeginSession(evt.DataFilePath, QBXMLRP2Lib.QBFileMode.qbFileOpenDoNotCare));
                    TimeSpan timeout = TimeSpan.FromMilliseconds(30000);
                    if (!tokenTask.Wait(timeout))
                    {
                        this.ReleaseAfterBeginSession(tokenTask);
                        throw new Exception("BeginSession timeout.");
                    }

                    this.ticket = tokenTask.Result;
                    if (!string.IsNullOrEmpty(this.ticket))
                    {
                        this.sessionBegun = true;
                        this.sessionQBWPath = evt.DataFilePath;
                        this.sessionConnectionId = evt.ConnectionId;
                    }
                }

                if (!string.IsNullOrEmpty(this.ticket))
                {
                    evt.QBXMLResponse = this.raSDK.ProcessRequest(ticket, evt.QBXMLRequest);
                }
                else
                {
                    throw new Exception("Invalid session ticket.");
                }

                return;
            }
            catch (AggregateException e)
            {
                e.Handle(x =>
                {
                    WCEventLog.LogEvent(evt.ConnectionName, "Error", "Processing exception: " + string.Format("0x{0:X8} ", x.HResult) + x.Message, this.useWindowsLog);

                    // For example, HResult -2147220472 gives "0x80040408".
                    evt.QBXMLResponse = "Processing exception: " + string.Format("0x{0:X8}", x.HResult) + "|" + x.Message;
                    errorOccurred = true;

                    return true;
                });

                return;
            }
            catch (Exception ex)
            {
                WCEventLog.LogEvent(evt.ConnectionName, "Error", "Processing exception: " + string.Format("0x{0:X8} ", ex.HResult) + ex.Message, this.useWindowsLog);

                evt.QBXMLResponse = "Processing exception: " + string.Format("0x{0:X8}", ex.HResult) + "|" + ex.Message;
                errorOccurred = true;

                return;
            }
            finally
            {
                // close the COM connections in the finally block to be sure it happens
                if (errorOccurred && this.raSDK != null)
                {
                    try
                    {
                        if (this.sessionBegun)
                        {
                            this.raSDK.EndSession(this.ticket);
                            this.sessionBegun = false;
                            this.sessionQBWPath = "";
                            this.sessionConnectionId = Guid.Empty;
                            this.ticket = "";
                        }

                        if (this.connectionOpen)
                        {
                            this.raSDK.CloseConnection();
                            this.connectionOpen = false;
                        }
                    }
                    catch (Exception)
                    {
                        // An accounting application that has gone away takes its session and
                        // connection with it; they are cleared here so that the next request opens
                        // them afresh.
                        this.sessionBegun = false;
                        this.sessionQBWPath = "";
                        this.sessionConnectionId = Guid.Empty;
                        this.ticket = "";
                        this.connectionOpen = false;
                    }

                    this.raSDK.Dispose();
                    this.raSDK = null;
                }
            }
        }

        /// <summary>
        /// Hands the wrapper of a BeginSession that ran past its timeout to that still-running call:
        /// once it returns, a session it opened is ended, the connection closed and the wrapper
        /// disposed. The next request opens a new wrapper.
        /// </summary>
        private void ReleaseAfterBeginSession(Task<string> tokenTask)
        {
            RASDKWrapper lateSDK = this.raSDK;
            this.raSDK = null;
            this.connectionOpen = false;

            tokenTask.ContinueWith(t =>
            {
                try
                {
                    if (t.Status == TaskStatus.RanToCompletion && !string.IsNullOrEmpty(t.Result))
                    {
                        lateSDK.EndSession(t.Result);
                    }

                    lateSDK.CloseConnection();
                }
                catch (Exception)
                {
                    // An accounting application that has gone away takes its session and
                    // connection with it.
                }

                lateSDK.Dispose();
            });
        }

        /// <summary>
        /// Returns the statusCode attribute of the single element named requestType + "Rs", for
        /// example "CompanyQueryRs". The result is 1010 when there are zero or several such
        /// elements, and 1000 when the XML does not parse or the attribute is missing or not an
        /// integer.
        /// </summary>
        private int GetStatusCodeFromQBXML(string response, string requestType)
        {
            int returnValue = 1010;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);

                XmlNodeList xnList = doc.GetElementsByTagName(requestType + "Rs");
                if (xnList.Count == 1)
                {
                    returnValue = System.Convert.ToInt32(xnList.Item(0).Attributes.GetNamedItem("statusCode").Value);
                }
            }
            catch (Exception)
            {
                // returning 1000 means error - request processor xml error
                returnValue = 1000;
            }

            return returnValue;
        }
    }
}
