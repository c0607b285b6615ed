/*
 * Checks a blocking queue whose Dequeue waits for an item, a timeout in milliseconds or a stop
 * event. A delayed Enqueue is received, an empty queue times out with TimeoutException, two
 * waiting consumers each get one of two items, and once the event is set Dequeue throws
 * ThreadStoppedException.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RallaRia.Core.Collections;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class GuardedQueueTests
    {
        [Fact]
        public void DequeueWaitsForAnItemTheTimeoutOrTheStopEvent()
        {
            var stop = new ManualResetEvent(false);
            var queue = new GuardedQueue<string>(stop);

            Task.Run(() => { Thread.Sleep(100); queue.Enqueue("item"); });
            Assert.Equal("item", queue.Dequeue(5000));

            Assert.Throws<TimeoutException>(() => queue.Dequeue(100));

            // One item wakes both waiting consumers; the one that finds it gone waits for the next.
            var first = Task.Run(() => queue.Dequeue(5000));
            var second = Task.Run(() => queue.Dequeue(5000));
            // The pauses give both consumers time to start waiting before each item arrives.
            Thread.Sleep(300);
            queue.Enqueue("one");
            Thread.Sleep(300);
            queue.Enqueue("two");
            // Which consumer gets which item is not fixed, so the results are sorted before
            // comparing.
            Assert.Equal(new[] { "one", "two" }, new[] { first.Result, second.Result }.OrderBy(s => s));

            stop.Set();
            Assert.Throws<ThreadStoppedException>(() => queue.Dequeue());
        }
    }
}
