/*
 * Returns the first TCP port, at or above a start port, that no active listener uses. The search
 * holds a named system-wide mutex so processes calling it take turns. The port is only free at the
 * moment of the check; nothing reserves it.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace RallaRia.Core.Network
{
    public static class TcpPort
    {
        /// <summary>
        /// Name of the shared mutex.
        /// </summary>
        private const string PortReleaseGuid = "8875BD8E-4D5B-11DE-B2F4-691756D89593";

        public static int FindNextAvailablePort()
        {
            return FindNextAvailablePort(5000);
        }

        public static int FindNextAvailablePort(int startPort)
        {
            int port          = startPort;
            bool isAvailable  = true;
            // The mutex is not owned on creation; WaitOne then blocks without a time limit until
            // the mutex is free.
            var mutex         = new Mutex(false, "Global/" + PortReleaseGuid);
            
            mutex.WaitOne();
            try
            {
                IPGlobalProperties ipGlobalProperties  = IPGlobalProperties.GetIPGlobalProperties();
                // The listener snapshot is taken once, and every port is checked against it.
                IPEndPoint[]       activeTcpListeners = ipGlobalProperties.GetActiveTcpListeners();

                // Each pass advances the port only if the previous pass found it busy. For
                // example, start 5000 with listeners on 5000 and 5001 returns 5002.
                do
                {
                    if (!isAvailable)
                    {
                        port++;
                        isAvailable = true;
                    }

                    foreach (IPEndPoint endPoint in activeTcpListeners)
                    {
                        if (endPoint.Port == port)
                        {
                            isAvailable = false;
                            break;
                        }
                    }
                }
                while (!isAvailable && port < ushort.MaxValue);
            
                // This is reached only when the port reached ushort.MaxValue and that port was
                // also busy.
                if (!isAvailable)
                {
                    throw new NoAvailablePortsInRangeException();
                }

                return port;
            }

            finally
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }
    }
}
