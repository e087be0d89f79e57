using System.Collections.Concurrent;

namespace Pelvetro.WebConnector.Infrastructure
{
    // hold response data
    static class ResponseQueue
    {
        // use a thread safe queue
        public static ConcurrentQueue<ConnectionEvent> _Queue;

        static ResponseQueue()
        {
            _Queue = new ConcurrentQueue<ConnectionEvent>();
        }

        // puts item into queue
        public static void EnqueueRequest(ConnectionEvent itm)
        {
            _Queue.Enqueue(itm);
        }

        /// <summary>
        /// Dequeue Item
        /// </summary>
        /// <param name="itm"></param>
        public static void TryDequeueRequest(out ConnectionEvent itm)
        {
            _Queue.TryDequeue(out itm);
        }

        /// <summary>
        /// Peek into queue
        /// </summary>
        /// <param name="itm"></param>
        public static void TryPeekRequest(out ConnectionEvent itm)
        {
            _Queue.TryPeek(out itm);
        }
    }
}
