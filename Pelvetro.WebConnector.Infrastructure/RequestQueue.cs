using System.Collections.Concurrent;
using System.Linq;

namespace Pelvetro.WebConnector.Infrastructure
{
    // hold request data
    static class RequestQueue
    {
        // use a thread safe queue
        public static ConcurrentQueue<ConnectionEvent> _Queue;

        static RequestQueue()
        {
            _Queue = new ConcurrentQueue<ConnectionEvent>();
        }

        // puts item into queue
        public static void EnqueueRequest(ConnectionEvent itm)
        {
            _Queue.Enqueue(itm);
        }

        // write item to out object and remove from queue - returns true/false indicating if there was an item to dequeue
        public static bool TryDequeueRequest(out ConnectionEvent itm)
        {
            return _Queue.TryDequeue(out itm);
        }

        // write item to out object and DO NOT remove from queue - returns true/false indicating if there was an item to peek at
        public static bool TryPeekRequest(out ConnectionEvent itm)
        {
            return _Queue.TryPeek(out itm);
        }
     }
}
