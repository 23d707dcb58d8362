/*
 * Converts DateTime, DateTimeOffset, TimeSpan and TimeOffset values to and from Unix time counts
 * in seconds or milliseconds, and formats and parses ISO 8601 text. Each conversion works on raw
 * tick counts: a value is turned to UTC, its ticks are divided by a per-unit constant, and the
 * epoch's count in that unit is subtracted. The reverse multiplies back and adds the epoch's
 * ticks. The epoch and the range limits are compile-time constants built up from day counts, so
 * the From methods can check their input against what a DateTime can hold before any
 * multiplication happens.
 */
namespace Foundation.Common {
    using System;
    using System.Globalization;
    using Annotations;

    public static class Chrono {
        /// <summary>
        /// Has Unspecified kind, so ToUniversalTime and the DateTimeOffset constructor read it as
        /// local time; UnixEpochUtc names the exact instant.
        /// </summary>
        public static readonly DateTime UnixEpoch = new DateTime(new DateTime(1970, 1, 1).Ticks, DateTimeKind.Unspecified);
        public static readonly DateTime UnixEpochUtc = new DateTime(new DateTime(1970, 1, 1).Ticks, DateTimeKind.Utc);
        /// <summary>
        /// Built from the Unspecified-kind epoch, so the DateTimeOffset constructor gives it the
        /// machine's local offset at that moment; it is the same instant as UnixEpochOffsetUtc only
        /// where that offset is zero.
        /// </summary>
        public static readonly DateTimeOffset UnixEpochOffset = new DateTimeOffset(UnixEpoch);
        public static readonly DateTimeOffset UnixEpochOffsetUtc = new DateTimeOffset(UnixEpochUtc);

        /// <summary>
        /// The F specifiers drop trailing zero digits of the seven-digit fraction, and K writes Z,
        /// a numeric offset or nothing, depending on the value's kind or offset.
        /// </summary>
        public const string Iso8601With100NanosecondsPrecision = @"yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK";

        #region ToUnixTime..

        /// <summary>
        /// ToUniversalTime treats Local and Unspecified kinds as local time. The absolute tick
        /// count is divided before the epoch is subtracted, and the epoch is a whole number of
        /// seconds, so the result floors even before the epoch: half a second before it gives -1,
        /// not 0.
        /// </summary>
        public static long ToUnixTimeSeconds(this DateTime value) {
            return value.ToUniversalTime().Ticks / TicksPerSecond - UnixEpochSeconds;
        }

        public static long ToUnixTimeMilliseconds(this DateTime value) {
            return (value.ToUniversalTime().Ticks / TicksPerMillisecond) - UnixEpochMilliseconds;
        }

        /// <summary>
        /// Here the span itself is divided, and C# integer division truncates toward zero, so a
        /// span of -1.5 s gives -1 and one of 1.9 s gives 1.
        /// </summary>
        public static long ToUnixTimeSeconds(this TimeSpan value) {
            return value.Ticks / TicksPerSecond;
        }

        public static long ToUnixTimeMilliseconds(this TimeSpan value) {
            return value.Ticks / TicksPerMillisecond;
        }

        public static long ToUnixTimeSeconds(this DateTimeOffset value) {
            return value.UtcDateTime.Ticks / TicksPerSecond - UnixEpochSeconds;
        }

        public static long ToUnixTimeMilliseconds(this DateTimeOffset value) {
            return value.UtcDateTime.Ticks / TicksPerMillisecond - UnixEpochMilliseconds;
        }

        /// <summary>
        /// Uses the explicit conversion from TimeOffset to DateTimeOffset and then follows the same
        /// arithmetic as the DateTimeOffset overload.
        /// </summary>
        public static long ToUnixTimeSeconds(this TimeOffset value) {
            return ((DateTimeOffset)value).UtcDateTime.Ticks / TicksPerSecond - UnixEpochSeconds;
        }

        public static long ToUnixTimeMilliseconds(this TimeOffset value) {
            return ((DateTimeOffset)value).UtcDateTime.Ticks / TicksPerMillisecond - UnixEpochMilliseconds;
        }

        /// <summary>
        /// Out-of-range input is clamped to the smallest or largest DateTime rather than rejected,
        /// so this returns true on every path. The range check comes before the multiplication,
        /// which keeps seconds * TicksPerSecond inside long; the Utc-kind DateTime converts to an
        /// offset of zero.
        /// </summary>
        public static bool TryFromUnixTimeSeconds(long seconds, out DateTimeOffset value) {
            if(seconds < MinUnixTimeSeconds) {
                value = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
                return true;
            }

            if(seconds > MaxUnixTimeSeconds) {
                value = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
                return true;
            }

            var ticks = seconds * TicksPerSecond + UnixEpochTicks;
            value = new DateTime(ticks, DateTimeKind.Utc);
            return true;
        }

        /// <summary>
        /// Same arithmetic as TryFromUnixTimeSeconds, but input outside [-62135596800,
        /// 253402300799] throws instead of being clamped.
        /// </summary>
        public static DateTimeOffset FromUnixTimeSeconds(long seconds) {
            if((seconds < MinUnixTimeSeconds) || (seconds > MaxUnixTimeSeconds)) {
                throw new ArgumentOutOfRangeException(
                    nameof(seconds),
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Value must be in range [{0}, {1}]",
                        MinUnixTimeSeconds, MaxUnixTimeSeconds));
            }

            return new DateTime(seconds * TicksPerSecond + UnixEpochTicks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Clamps like TryFromUnixTimeSeconds; the accepted range here is [-62135596800000,
        /// 253402300799999] milliseconds.
        /// </summary>
        public static bool TryFromUnixTimeMilliseconds(long milliseconds, out DateTimeOffset value) {
            if(milliseconds < MinUnixTimeMilliseconds) {
                value = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
                return true;
            }

            if(milliseconds > MaxUnixTimeMilliseconds) {
                value = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
                return true;
            }

            var ticks = milliseconds * TicksPerMillisecond + UnixEpochTicks;
            value = new DateTime(ticks, DateTimeKind.Utc);
            return true;
        }

        public static DateTimeOffset FromUnixTimeMilliseconds(long milliseconds) {
            if((milliseconds < MinUnixTimeMilliseconds) || (milliseconds > MaxUnixTimeMilliseconds)) {
                throw new ArgumentOutOfRangeException(
                    nameof(milliseconds),
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Value must be in range [{0}, {1}]",
                        MinUnixTimeMilliseconds, MaxUnixTimeMilliseconds));
            }

            return new DateTime(milliseconds * TicksPerMillisecond + UnixEpochTicks, DateTimeKind.Utc);
        }

        #endregion

        #region ToIso..

        /// <summary>
        /// The sortable "s" pattern writes yyyy-MM-ddTHH:mm:ss from the value's own clock time,
        /// with no fraction and no offset, so the same instant at two different offsets prints as
        /// different text.
        /// </summary>
        public static string ToIso8601(this DateTimeOffset value) {
            return value.ToString("s", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// K accepts Z, a numeric offset or nothing. AssumeUniversal reads a missing offset as UTC,
        /// and AdjustToUniversal shifts the result to offset zero, so 10:00:00+02:00 parses as
        /// 08:00:00+00:00. At most three fraction digits are accepted.
        /// </summary>
        public static bool TryParseIso8601Utc(string value, out DateTimeOffset time) {
            return DateTimeOffset.TryParseExact(
                value, "yyyy-MM-dd'T'HH:mm:ss.FFFK",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out time);
        }

        #endregion

        /// <summary>
        /// ToUniversalTime takes an Unspecified-kind input as local time before the UTC epoch is
        /// subtracted.
        /// </summary>
        public static TimeSpan DurationSinceEpoch(this DateTime dateTime) {
            return dateTime.ToUniversalTime() - UnixEpochUtc;
        }

        #region Private parts..

        #region Ticks conversion constants..

        private const long TicksPerMillisecond = 10000;
        private const long TicksPerSecond = TicksPerMillisecond * 1000;
        private const long TicksPerMinute = TicksPerSecond * 60;
        private const long TicksPerHour = TicksPerMinute * 60;
        private const long TicksPerDay = TicksPerHour * 24;

        private const int MillisPerSecond = 1000;
        private const int MillisPerMinute = MillisPerSecond * 60;
        private const int MillisPerHour = MillisPerMinute * 60;
        private const int MillisPerDay = MillisPerHour * 24;

        // Number of days in a non-leap year
        private const int DaysPerYear = 365;
        // Number of days in 4 years
        private const int DaysPer4Years = DaysPerYear * 4 + 1;
        // Number of days in 100 years
        private const int DaysPer100Years = DaysPer4Years * 25 - 1;
        // Number of days in 400 years
        private const int DaysPer400Years = DaysPer100Years * 4 + 1;

        // Number of days from 1/1/0001 to 1/1/1601
        private const int DaysTo1601 = DaysPer400Years * 4;
        // Number of days from 1/1/0001 to 12/31/1899
        private const int DaysTo1899 = DaysPer400Years * 4 + DaysPer100Years * 3 - 367;
        // Number of days from 1/1/0001 to 1/1/1970
        private const int DaysTo1970 = DaysPer400Years * 4 + DaysPer100Years * 3 + DaysPer4Years * 17 + DaysPerYear;
        // Number of days from 1/1/0001 to 12/31/9999
        private const int DaysTo10000 = DaysPer400Years * 25 - 366;

        /// <summary>
        /// DaysTo1970 works out to 719162 days, so the epoch lies 621355968000000000 ticks,
        /// 62135596800 seconds or 62135596800000 milliseconds after DateTime.MinValue.
        /// </summary>
        private const long UnixEpochTicks = DaysTo1970 * TicksPerDay;
        private const long UnixEpochSeconds = UnixEpochTicks / TicksPerSecond;
        private const long UnixEpochMilliseconds = UnixEpochTicks / TicksPerMillisecond;

        private const long MinTicks = 0;
        /// <summary>
        /// Equals 3155378975999999999, the largest tick count a DateTime accepts.
        /// </summary>
        private const long MaxTicks = DaysTo10000 * TicksPerDay - 1;
        private const long MaxMillis = DaysTo10000 * (long)MillisPerDay;

        /// <summary>
        /// These limits match DateTime's range: -62135596800 to 253402300799 seconds. MaxTicks is
        /// divided first, so the upper limit is the last whole second.
        /// </summary>
        private const long MinUnixTimeSeconds = MinTicks / TicksPerSecond - UnixEpochSeconds;
        private const long MaxUnixTimeSeconds = MaxTicks / TicksPerSecond - UnixEpochSeconds;

        private const long MinUnixTimeMilliseconds = MinTicks / TicksPerMillisecond - UnixEpochMilliseconds;
        private const long MaxUnixTimeMilliseconds = MaxTicks / TicksPerMillisecond - UnixEpochMilliseconds;

        #endregion

        #endregion
    }
}
