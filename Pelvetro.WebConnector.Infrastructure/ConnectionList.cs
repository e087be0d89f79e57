using System.Collections.Generic;

namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// Static list of connection connections and settings
    /// </summary>
    public static class ConnectionList
    {
        /// <summary>
        /// Master list of connection items for local client use
        /// </summary>
        public static List<ConnectionItem> Items;

        /// <summary>
        /// List&lt;T&gt; is not thread-safe; concurrent readers and writers of Items must
        /// synchronise themselves.
        /// </summary>
        static ConnectionList()
        {
            Items = new List<ConnectionItem>();
        }
    }
}
