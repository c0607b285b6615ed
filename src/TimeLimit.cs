/*
 * Countdown timer in milliseconds based on Environment.TickCount that can be started, paused,
 * resumed and reset. While stopped, the time left is held in _remaining; while running, it is
 * _remaining minus the ticks since _startTime, floored at zero. Any interval below 1 is stored as
 * -1 and treated as infinite: such a timer never runs, reports -1 remaining and never expires. The
 * shared Infinite instance ignores Start and Reset.
 */
using System;

namespace RallaRia.Core
{
    public class TimeLimit
    {
        public const int   InfiniteInterval  = -1;
        /// <summary>
        /// Start() and Stop() skip this instance through IsInfinite, and Start(int) and Reset(int)
        /// skip it by reference.
        /// </summary>
        private static readonly TimeLimit InfiniteTimer = new TimeLimit(InfiniteInterval);

        private int _remaining;
        private int _startTime;

        public TimeLimit(int intervalInMilliseconds)
        {
            Initialize(intervalInMilliseconds);
        }

        public TimeLimit(int intervalInMilliseconds, bool startTimer) : this(intervalInMilliseconds)
        {
            if(startTimer)
            {
                Start();
            }
        }

        public static TimeLimit Infinite
        {
            get { return InfiniteTimer; }
        }

        public int  Interval { get; private set; }
        public bool IsRunning { get; private set; }

        public bool IsExpired
        {
            // An infinite timer reports -1 here, so it is never expired.
            get { return Remaining == 0; }
        }

        public int Remaining
        {
            get
            {
                var remaining = _remaining;
                if(IsRunning)
                {
                    remaining = GetMillisecondsRemaining();
                }

                return remaining;
            }
        }

        /// <summary>
        /// Resumes from the time left, so Stop followed by Start works as a pause. Interval stays,
        /// so Reset still restarts at the full interval, and an expired timer stays expired.
        /// </summary>
        public void Start()
        {
            if(!IsInfinite() && !IsRunning)
            {
                _remaining = Remaining;
                _startTime = Environment.TickCount;
                IsRunning  = true;
            }
        }

        /// <summary>
        /// Restarts at a new interval. A value of 0 becomes infinite in Initialize, so the timer
        /// is not marked running.
        /// </summary>
        public void Start(int intervalInMilliseconds)
        {
            // Zero is accepted here and becomes infinite in Initialize.
            if(intervalInMilliseconds < 0)
            {
                throw new ArgumentException("interval must be non-negative");
            }

            // If we are an infinite timer don't start.
            if(this != Infinite)
            {
                Reset(intervalInMilliseconds);
                _startTime = Environment.TickCount;
                IsRunning  = !IsInfinite();
            }
        }

        public void Stop()
        {
            if(!IsInfinite() && IsRunning)
            {
                _remaining = Remaining;
                IsRunning  = false;
            }
        }

        public void Reset()
        {
            Reset(Interval);
        }

        public void Reset(int intervalInMilliseconds)
        {
            if(this != Infinite)
            {
                // Stop ends running before Initialize replaces the interval and the time left.
                Stop();
                Initialize(intervalInMilliseconds);
            }
        }

        public override bool Equals(object obj)
        {
            var isEqual = false;

            var other = obj as TimeLimit;
            if(other != null)
            {
                // Remaining is not compared, only the interval, running state and start tick.
                isEqual = (this == other) ||
                          (Interval  == other.Interval &&
                           IsRunning == other.IsRunning &&
                           _startTime.Equals(other._startTime));
            }

            return isEqual;
        }

        public override int GetHashCode()
        {
            // This uses the same three values that Equals compares, so timers that are equal get
            // equal hashes.
            return Interval + IsRunning.GetHashCode() + _startTime.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("TimeLimit: Interval = {0} Remaining = {1} IsRunning = {2} IsExpired = {3}",
                                 Interval, Remaining, IsRunning, IsExpired);
        }

        private bool IsInfinite()
        {
            return this == Infinite || Interval == InfiniteInterval;
        }

        private int GetMillisecondsRemaining()
        {
            var remaining = 0;
            // When _remaining is 0 or the -1 infinite marker, the result is 0.
            if(_remaining > 0)
            {
                int now = Environment.TickCount;

                int elapsed;
                // TickCount wraps from int.MaxValue to int.MinValue. For example, start
                // int.MaxValue - 100 and now int.MinValue + 50 give elapsed 50 + 100 = 150.
                if(now < _startTime)
                {
                    elapsed = (now - int.MinValue) + (int.MaxValue - _startTime);
                }
                else
                {
                    elapsed = now - _startTime;
                }

                // For example, 1000 left with 300 elapsed gives 700; with 1200 elapsed it gives
                // -200, which is returned as 0.
                remaining = _remaining - elapsed;
            }

            return remaining <= 0 ? 0 : remaining;
        }

        private void Initialize(int interval)
        {
            _remaining = Interval = interval;
            _startTime            = Environment.TickCount;

            // Adjust infinite timer interval
            if(Interval < 1)
            {
                // For example, an interval of 0 or -5 becomes -1.
                _remaining = Interval = InfiniteInterval;
            }
        }
    }
}
