using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// In-memory collection of connections flagged to repeat, resulting from host signals
    /// </summary>
    internal static class RepeatConnectionCollection
    {
        /// <summary>
        /// Dictionary containing connection id and integer indicator for minutes to start next communication (zero for immediate)
        /// </summary>
        public static ConcurrentDictionary<Guid, ConnectionConfig> _Dictionary;

        /// <summary>
        /// Holds one ConnectionConfig per connection id. ConcurrentDictionary lets several threads
        /// add and remove entries without external locking.
        /// </summary>
        static RepeatConnectionCollection()
        {
            _Dictionary = new ConcurrentDictionary<Guid, ConnectionConfig>();
        }
    }
}
