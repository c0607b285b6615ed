using System;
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

            stop.Set();
            Assert.Throws<ThreadStoppedException>(() => queue.Dequeue());
        }
    }
}
