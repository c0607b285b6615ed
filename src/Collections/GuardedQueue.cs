/*
 * Thread-safe first-in, first-out queue whose consumers block until an item arrives, a timeout
 * passes or a stop event is signalled. Enqueue and Dequeue share the lock on the inner queue.
 * Enqueue sets a manual-reset event, and waiting consumers watch that event alongside the stop
 * event.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RallaRia.Core.Collections
{
    public class GuardedQueue<T>
    {

        private readonly EventWaitHandle _stopEvent;

        private readonly EventWaitHandle _enqueuedEvent = new ManualResetEvent(false);

        private readonly Queue<T> _itemQueue = new Queue<T>();

        public GuardedQueue() : this(new ManualResetEvent(false))
        {
        }

        public GuardedQueue(EventWaitHandle stopEvent)
        {
            _stopEvent = stopEvent;
        }

        public void Enqueue(T item)
        {
            lock (_itemQueue)
            {
                _itemQueue.Enqueue(item);
                _enqueuedEvent.Set();
            }
        }

        public T Dequeue()
        {
            // A timeout of -1 makes WaitAny wait with no limit.
            return Dequeue(-1);
        }

        public T Dequeue(int millisecondsTimeout)
        {
            lock (_itemQueue)
            {
                if (_itemQueue.Count > 0)
                {
                    return _itemQueue.Dequeue();
                }
                // The event is reset inside the lock, and only when the queue is empty. An Enqueue
                // that follows must take the lock first, so its Set cannot be lost between this
                // check and the wait.
                _enqueuedEvent.Reset();
            }
            switch (WaitHandle.WaitAny(new WaitHandle[] { _enqueuedEvent, _stopEvent }, millisecondsTimeout))
            {
                // WaitAny returns the lowest signalled index. If an item and a stop arrive
                // together, the item is taken.
                case 0:
                    lock (_itemQueue)
                    {
                        _enqueuedEvent.Reset();
                        if (_itemQueue.Count > 0)
                        {
                            return _itemQueue.Dequeue();
                        }
                    }
                    // Another consumer woken by the same Enqueue took the item: wait again.
                    return Dequeue(millisecondsTimeout);
                case 1:
                    throw new ThreadStoppedException();
                case WaitHandle.WaitTimeout:
                    throw new TimeoutException();
                default:
                    throw new NotSupportedException();
            }
        }

    }
}
