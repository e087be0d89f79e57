using System;
using System.Diagnostics;

namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// Event Logger for the Pelvetro Connector system
    /// </summary>
    public static class WCEventLog
    {
        /// <summary>
        /// EventLogged event handler
        /// </summary>
        public static EventHandler<LogItemEventArgs> EventLogged;

        /// <summary>
        /// Static constructor
        /// </summary>
        static WCEventLog()
        {
        }

        /// <summary>
        /// Write event entry routine to normal system LocalApplicationData area
        /// </summary>
        /// <param name="sourceName">Connection name</param>
        /// <param name="level">Event level: error, info</param>
        /// <param name="msg">Event message</param>
        /// <param name="useWinLog">Whether to send output to Windows Event Log</param>
        public static void LogEvent(string sourceName, string level, string msg, bool useWinLog = false)
        {
            // Entries with a blank source or message are dropped silently on both paths.
            if (!string.IsNullOrWhiteSpace(sourceName) && !string.IsNullOrWhiteSpace(msg))
            {
                if (useWinLog)
                {
                    var elt = EventLogEntryType.Information;
                    // Only "error", in any case, maps to Error; every other level logs as
                    // Information. A null level throws here.
                    if (level.ToLower().Equals("error"))
                    {
                        elt = EventLogEntryType.Error;
                    }

                    // Windows entries always use the fixed source name, and sourceName only gates
                    // the write. WriteEntry throws if that source is unregistered and cannot be
                    // created.
                    EventLog.WriteEntry(Constants.WCLogSourceName, msg, elt);
                }
                else
                {
                    var evt = new EventLogItem();
                    evt.Source = sourceName;
                    // Local time, formatted with the current culture.
                    evt.Timestamp = DateTime.Now.ToString();
                    evt.Level = level;
                    evt.Message = msg;

                    // The sender is null, and handlers run synchronously on the caller's thread.
                    // With no subscribers the entry is discarded.
                    EventLogged?.Invoke(null, new LogItemEventArgs(evt));
                }
            }
        }

        /// <summary>
        /// This overload never writes to the Windows log, and a null evt throws.
        /// </summary>
        public static void LogEvent(EventLogItem evt)
        {
            if (!string.IsNullOrWhiteSpace(evt.Source) && !string.IsNullOrWhiteSpace(evt.Message))
            {
                EventLogged?.Invoke(null, new LogItemEventArgs(evt));
            }
        }
    }
}
