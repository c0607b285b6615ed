// Stand-in for the kernel32 call CancelIo that JdNetworkReader makes when a read passes its time
// limit. Mono on Linux has no kernel32, so the real call would throw EntryPointNotFoundException
// instead of letting the reader throw TimeLimitException. There is nothing to cancel here: the
// reader marks the late receive as timed out itself. Internal to RallaRia.Core.
using System;

namespace RallaRia.Core.IO
{
    internal static class Win32APIs
    {
        public static bool CancelIo(IntPtr handle)
        {
            return true;
        }
    }
}
