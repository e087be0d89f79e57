using System;

namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// Custom event argument as part of the event delegate handler
    /// </summary>
    public class LogItemEventArgs : EventArgs
    {
        private readonly EventLogItem _eventLogItem;

        /// <summary>
        /// The item is stored without a null check, so a null evt surfaces as a null EventItem.
        /// </summary>
        public LogItemEventArgs(EventLogItem evt)
        {
            this._eventLogItem = evt;
        }

        public EventLogItem EventItem => this._eventLogItem;
    }
}
