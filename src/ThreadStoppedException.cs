/*
 * Thrown when a wait ends because a stop event was signalled.
 */
using System;

namespace RallaRia.Core
{
    public class ThreadStoppedException : Exception
    {
        public ThreadStoppedException()
        {
        }
    }
}
