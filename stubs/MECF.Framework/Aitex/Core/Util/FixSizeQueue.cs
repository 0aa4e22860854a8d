// Stands in for the vendor framework's FixSizeQueue<T> (Aitex.Core.Util): a thread-safe queue that drops its oldest items past its size.
using System.Collections.Concurrent;

namespace Aitex.Core.Util
{
    public class FixSizeQueue<T>
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        private readonly int _size;

        public FixSizeQueue(int size)
        {
            _size = size;
        }

        public void Enqueue(T item)
        {
            _queue.Enqueue(item);
            while (_queue.Count > _size && _queue.TryDequeue(out _))
            {
            }
        }

        public bool TryDequeue(out T item)
        {
            return _queue.TryDequeue(out item);
        }
    }
}
