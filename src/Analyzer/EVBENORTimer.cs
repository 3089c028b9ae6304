/*
 * Runs the given action once between a Stopwatch start and stop, and returns the elapsed time as a
 * double in the requested unit, which defaults to milliseconds.
 */
using System;
using System.Diagnostics;


namespace BelraVex.ObmeRix.Analyzer
{
    public static
    class EvbenorTimer
    {
        public enum TimeUnit
        {
            Seconds,
            Milliseconds,
            Microseconds,
            Nanoseconds
        }

        public static
        double Time(Action timedAction, TimeUnit unit = TimeUnit.Milliseconds)
        {
            var stopwatch = Stopwatch.StartNew();
            timedAction();
            stopwatch.Stop();

            switch(unit)
            {
                case TimeUnit.Seconds:
                    return stopwatch.Elapsed.TotalSeconds;
                case TimeUnit.Milliseconds:
                    return stopwatch.Elapsed.TotalMilliseconds;
                case TimeUnit.Microseconds:
                    // Microseconds and nanoseconds come from raw ticks scaled by
                    // Stopwatch.Frequency, which is ticks per second: 5000 ticks at 10,000,000 per
                    // second gives 500 microseconds.
                    return stopwatch.ElapsedTicks * (1000000.0 / Stopwatch.Frequency);
                case TimeUnit.Nanoseconds:
                    return stopwatch.ElapsedTicks * (1000000000.0 / Stopwatch.Frequency);
                default:
                    return stopwatch.Elapsed.TotalMilliseconds;
            }
        }
    }
}
