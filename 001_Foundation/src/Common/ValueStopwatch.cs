/*
 * Measures elapsed time in a struct that holds two start readings: a high-resolution Stopwatch
 * timestamp and the UTC wall-clock tick count. Each read of Elapsed, ElapsedMilliseconds or
 * ElapsedTicks takes fresh readings of both clocks.
 */
namespace Foundation.Common {
    using System;
    using System.Diagnostics;

    [DebuggerDisplay("Elapsed = {" + nameof(Elapsed) + "}")]
    public readonly struct ValueStopwatch {
        /// <summary>
        /// TimeSpan ticks per Stopwatch unit. This is 1.0 only when Stopwatch.Frequency is 10 MHz.
        /// </summary>
        private static readonly double TimestampToTicks = ((double)TimeSpan.TicksPerSecond)/Stopwatch.Frequency;

        private readonly long _startTimestamp;
        private readonly long _startTicks;

        private ValueStopwatch(long startTimestamp, long startTicks) {
            _startTimestamp = startTimestamp;
            _startTicks = startTicks;
        }

        public TimeSpan Elapsed => new TimeSpan(GetElapsedTicks());

        public long ElapsedMilliseconds => GetElapsedTicks()/TimeSpan.TicksPerMillisecond;

        public long ElapsedTicks => GetElapsedTicks();

        public static ValueStopwatch StartNew() {
            return new ValueStopwatch(Stopwatch.GetTimestamp(), DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Uses the Stopwatch reading scaled to TimeSpan ticks, but falls back to the wall-clock
        /// difference when the scaled value is negative or runs more than a minute ahead of a
        /// positive wall-clock difference. The result is never below zero. Example: 90 s by
        /// Stopwatch against 10 s by wall clock returns 10 s.
        /// </summary>
        private long GetElapsedTicks() {
            var elapsedSinceStart = Stopwatch.GetTimestamp() - _startTimestamp;
            var elapsedTicks = (long)(TimestampToTicks*elapsedSinceStart);
            var ticksSinceStart = DateTime.UtcNow.Ticks - _startTicks;

            if(elapsedTicks < 0 || ((ticksSinceStart > 0) && (elapsedTicks - ticksSinceStart > TimeSpan.TicksPerMinute))) {
                elapsedTicks = ticksSinceStart;
            }

            elapsedTicks = Math.Max(elapsedTicks, 0);

            return elapsedTicks;
        }
    }
}
