/*
 * Thrown when a wait or connection attempt runs past its time limit.
 */
using System;

namespace RallaRia.Core
{
    public class TimeLimitException : Exception
    {
        public TimeLimitException()
        {
        }
    }
}
