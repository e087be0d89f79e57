/*
 * Takes one event per two-second tick from the shared response queue and posts its qbXML response
 * to its response URI. A one-shot timer is stopped on entry and restarted in finally, so the next
 * tick is scheduled only after the current one, including its awaited post, ends. If the host asks
 * for repeat communication, the connection id and host state go into RepeatConnectionCollection. A
 * failed post is requeued until its fail count passes 2. StopTimer and Dispose clear
 * allowExecution so an in-flight tick cannot restart the timer.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace Pelvetro.WebConnector.Infrastructure
{
    public class ResponseProcessor : IDisposable
    {
        private System.Timers.Timer processTimer;

        /// <summary>
        /// Set true only in the constructor, so once StopTimer or Dispose clears it, this
        /// processor's timer is never restarted.
        /// </summary>
        private bool allowExecution;
        private bool useWindowsLog;

        /// <summary>
        /// The timer starts here, so the first tick fires two seconds after construction.
        /// </summary>
        public ResponseProcessor(bool useWinLog)
        {
            this.allowExecution = true;
            this.useWindowsLog = useWinLog;

            this.SetTimer();
        }

        private void SetTimer()
        {
            // Create a timer with a two second interval.
            this.processTimer = new System.Timers.Timer(2000);

            // Hook up the Elapsed event for the timer. 
            this.processTimer.Elapsed += OnTimedEvent;

            this.processTimer.AutoReset = false;
            this.processTimer.Start();
        }

        /// <summary>
        /// Leaves the Elapsed handler attached and the timer undisposed, unlike Dispose.
        /// </summary>
        public void StopTimer()
        {
            this.allowExecution = false;
            this.processTimer.Stop();
        }

        public void Dispose()
        {
            if (this.processTimer != null)
            {
                this.allowExecution = false;
                this.processTimer.Stop();
                this.processTimer.Elapsed -= OnTimedEvent;
                this.processTimer.Dispose();
            }
        }

        // handles the Status processing calls
        private async void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            if (this.allowExecution)
            {
                string seSource = "Unknown";

                try
                {
                    this.processTimer.Stop();

                    if (!ResponseQueue._Queue.IsEmpty)
                    {
                        // ResponseQueue.TryDequeueRequest returns nothing, so the IsEmpty test
                        // above is what tells this tick there was an item.
                        ResponseQueue.TryDequeueRequest(out ConnectionEvent connEvt);

                        // Log entries fall back to the "Unknown" source when the event has no
                        // name.
                        if (!String.IsNullOrWhiteSpace(connEvt.ConnectionName))
                        {
                            seSource = connEvt.ConnectionName;
                        }

                        // Events with no response URI or an empty response are dropped here with
                        // neither a post nor a log entry.
                        if (!String.IsNullOrWhiteSpace(connEvt.ResponseURI) && !String.IsNullOrWhiteSpace(connEvt.QBXMLResponse))
                        {
                            ResponseResult result = await HttpClients.WCResponsePost(connEvt, this.useWindowsLog);
                            // A null result is neither logged nor requeued, so the event is
                            // dropped.
                            if (result != null)
                            {
                                if (result.RepeatComms)
                                {
                                    // if the hosts returns a repeat request - then add to connection config data structure - processing restart between queue enqueue/dequeue
                                    ConnectionConfig cConfig = new ConnectionConfig(0, result.HostState);
                                    RepeatConnectionCollection._Dictionary.TryAdd(connEvt.ConnectionId, cConfig);

                                    // log the response sent acknowledgement
                                    WCEventLog.LogEvent(seSource, "Information", Constants.MsgSchedResponsePostedRepeat, this.useWindowsLog);
                                }
                                else
                                {
                                    // after X number fo tries - stop trying to post the response
                                    if (result.StatusCode == 0 || result.StatusCode >= 400)
                                    {
                                        // Example: FailCount starting at 0 reaches 1 and then 2 on
                                        // the first two failures, and the event is requeued each
                                        // time. The third failure makes it 3, and the event is
                                        // dropped.
                                        connEvt.FailCount++;

                                        if (connEvt.FailCount > 2)
                                        {
                                            WCEventLog.LogEvent(seSource, "Error", string.Format(Constants.MsgSchedResponsePostedFailFinal, connEvt.FailCount), this.useWindowsLog);
                                            // Returning here still runs finally, so the timer
                                            // restarts for the next event.
                                            return;
                                        }

                                        // Requeued at the tail, behind any responses queued while
                                        // this post was awaited.
                                        ResponseQueue.EnqueueRequest(connEvt);
                                        WCEventLog.LogEvent(seSource, "Error", Constants.MsgSchedResponsePostedFailRetry, this.useWindowsLog);
                                    }
                                    else
                                    {
                                        // log the response sent acknowledgement
                                        WCEventLog.LogEvent(seSource, "Information", Constants.MsgSchedResponsePosted, this.useWindowsLog);
                                    }
                                }
                            }
                        }
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // An exception after the dequeue loses the event, because nothing requeues it.
                    WCEventLog.LogEvent(seSource, "Error", "Response processor exception:" + ex.Message, this.useWindowsLog);
                }
                finally
                {
                    // StopTimer and Dispose clear allowExecution first, so a post that was still
                    // awaited does not restart a stopped or disposed timer.
                    if (this.allowExecution)
                    {
                        this.processTimer.Start();
                    }
                }
            }
        }
    }
}
