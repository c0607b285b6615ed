/*
 * Checks JdNetworkReader and JdNetworkWriter over a real loopback socket pair. Typed values
 * written on one end must read back equal on the other, and both ends must end up with matching
 * checksums. A read must end with an exception at end of stream, on an expired TimeLimit or on a
 * set stop event. TimeLimit is also tested on its own for expiry, pausing and resuming.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RallaRia.Core.IO;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class SocketIOTests
    {
        [Fact]
        public void ValuesRoundTripOverALoopbackSocket()
        {
            Socket client, server;
            Connect(out client, out server);
            using (var writer = new JdNetworkWriter(client, true))
            using (var reader = new JdNetworkReader(server, true))
            {
                // 0x01020304 has four distinct bytes, so a wrong byte order would read back as a
                // different number.
                writer.Write(0x01020304);
                writer.Write((short)-2);
                writer.WriteAsciiBytes("ok");
                writer.Flush();

                Assert.Equal(0x01020304, reader.ReadInt32());
                Assert.Equal((short)-2, reader.ReadInt16());
                Assert.Equal("ok", reader.ReadAsciiBytes(2));
                // The checksums are compared only after every written byte has been read, so both
                // cover the same 4 + 2 + 2 bytes.
                Assert.Equal(writer.Checksum, reader.Checksum);

                writer.Write(new byte[] { 1, 2, 3, 4 });
                writer.Flush();
                var buffer = new byte[8];
                // Read fills from offset 3 for up to 4 bytes and returns the count read, leaving
                // the other buffer slots at zero.
                Assert.Equal(4, reader.Read(buffer, 3, 4));
                Assert.Equal(new byte[] { 0, 0, 0, 1, 2, 3, 4, 0 }, buffer);
            }

            // A reader made from a stream reads, and a peer that closes midway ends the read.
            Connect(out client, out server);
            using (var reader = new JdNetworkReader(new NetworkStream(server, true)))
            {
                // The bytes 0,0,0,7 read as 7, so ReadInt32 takes the most significant byte first;
                // the two bytes left over are too few for another Int32.
                client.Send(new byte[] { 0, 0, 0, 7, 1, 2 });
                client.Close();
                Assert.Equal(7, reader.ReadInt32());
                Assert.Throws<EndOfStreamException>(() => reader.ReadInt32());
            }
        }

        [Fact]
        public void ReadEndsOnTheTimeLimitOrTheStopEvent()
        {
            Socket client, server;
            Connect(out client, out server);
            var stop = new ManualResetEvent(false);
            // Nothing is ever sent, so this read can only end when the 300 ms limit runs out; the
            // same server socket is reused by the next reader after this one is disposed.
            using (var timed = new JdNetworkReader(server, new TimeLimit(300, true), false))
            {
                Assert.Throws<TimeLimitException>(() => timed.ReadInt32());
            }
            // TimeLimit.Infinite removes the time bound, so only the stop event, which is set
            // before the read, can end it.
            using (var stopped = new JdNetworkReader(server, TimeLimit.Infinite, true, stop))
            {
                stop.Set();
                Assert.Throws<ThreadStoppedException>(() => stopped.ReadInt32());
            }
            client.Close();
        }

        [Fact]
        public void TimeLimitExpiresPausesAndResumes()
        {
            var limit = new TimeLimit(200, true);
            Assert.False(limit.IsExpired);
            // Sleeping 300 ms against a 200 ms limit leaves 100 ms of margin for timer
            // granularity.
            Thread.Sleep(300);
            Assert.True(limit.IsExpired);
            Assert.False(TimeLimit.Infinite.IsExpired);
            Assert.Equal(TimeLimit.InfiniteInterval, TimeLimit.Infinite.Remaining);

            var paused = new TimeLimit(10000, true);
            Thread.Sleep(100);
            paused.Stop();
            int left = paused.Remaining;
            // After about 100 ms of a 10000 ms limit, Remaining should be near 9900; the wide
            // range absorbs scheduling delays.
            Assert.InRange(left, 5000, 9950);
            Thread.Sleep(200);
            // While stopped, Remaining must not change.
            Assert.Equal(left, paused.Remaining);
            paused.Start();
            Thread.Sleep(100);
            // After resuming for about 100 ms, at least 50 ms more must have been used.
            Assert.InRange(paused.Remaining, left - 5000, left - 50);
            paused.Reset();
            Assert.Equal(10000, paused.Remaining);
        }

        /// <summary>
        /// Builds a connected socket pair on loopback; the listener is stopped after its one
        /// accept, and the accepted socket stays open.
        /// </summary>
        private static void Connect(out Socket client, out Socket server)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect(listener.LocalEndpoint);
            server = listener.AcceptSocket();
            listener.Stop();
        }
    }
}
