using System;
using System.Globalization;
using System.Linq;
using Foundation.Common;
using Xunit;

namespace Tests.Foundation001
{
	public class TimeTests
	{
		[Fact]
		public void ConvertsUnixTimeAndIso8601()
		{
			var t = Chrono.FromUnixTimeSeconds(1500000000);
			Assert.Equal("2017-07-14T02:40:00", t.ToIso8601());
			Assert.True(Chrono.TryParseIso8601Utc("2017-07-14T04:40:00.123+02:00", out var parsed));
			Assert.Equal(1500000000123, parsed.ToUnixTimeMilliseconds());
			Assert.Equal(1500000000, ((TimeOffset)parsed).ToUnixTimeSeconds());
			Assert.False(Chrono.TryParseIso8601Utc("14.07.2017", out _));
		}

		[Fact]
		public void RoundsDownBeforeEpochTruncatesSpansAndClampsOnlyInTry()
		{
			Assert.Equal(-1, new DateTime(1969, 12, 31, 23, 59, 59, 500, DateTimeKind.Utc).ToUnixTimeSeconds());
			Assert.Equal(-1, TimeSpan.FromSeconds(-1.5).ToUnixTimeSeconds());
			Assert.True(Chrono.TryFromUnixTimeSeconds(long.MaxValue, out var max));
			Assert.Equal(DateTime.MaxValue, max.UtcDateTime);
			Assert.True(Chrono.TryFromUnixTimeMilliseconds(long.MinValue, out var min));
			Assert.Equal(DateTime.MinValue, min.UtcDateTime);
			Assert.Throws<ArgumentOutOfRangeException>(() => Chrono.FromUnixTimeSeconds(long.MaxValue));
		}

		[Fact]
		public void WrappersConvertBothWaysAndRejectNull()
		{
			var now = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
			Assert.Equal(now, (DateTime)(TimePoint)now);
			TimeOffset o = new DateTimeOffset(now);
			Assert.True(o == new DateTimeOffset(now).ToOffset(TimeSpan.FromHours(2))); // same instant
			Assert.Equal(TimeSpan.FromMinutes(3), (TimeSpan)(TimeDuration)TimeSpan.FromMinutes(3));
			Assert.Throws<ArgumentNullException>(() => (DateTime)(TimePoint)null);
		}

		[Fact]
		public void NullSortsFirst()
		{
			TimePoint none = null, a = DateTime.MinValue;
			Assert.True(none < a && a > none && !(none > a) && !(none >= a));
			Assert.True(!(none < null) && none <= null && none >= null);
			TimeDuration[] spans = { TimeSpan.FromSeconds(2), null, TimeSpan.Zero };
			Assert.Equal(new TimeDuration[] { null, TimeSpan.Zero, TimeSpan.FromSeconds(2) }, spans.OrderBy(x => x));
			Assert.True((TimeOffset)null < DateTimeOffset.MinValue);
		}

		[Fact]
		public void ParseRoundTripsAndTryParseGivesNullOnFailure()
		{
			var inv = CultureInfo.InvariantCulture;
			TimePoint p = new DateTime(2021, 5, 6, 7, 8, 9);
			Assert.True(TimePoint.TryParse(p.ToString(inv), inv, DateTimeStyles.None, out var p2) && p == p2);
			TimeOffset o = new DateTimeOffset(2021, 5, 6, 7, 8, 9, TimeSpan.FromHours(-3));
			var o2 = TimeOffset.Parse(o.ToString(), inv);
			Assert.True(o == o2 && o2.Offset == TimeSpan.FromHours(-3));
			TimeDuration d = new TimeSpan(1, 2, 3, 4, 5);
			Assert.True(TimeDuration.TryParse(d.ToString(), out var d2) && d == d2);
			Assert.False(TimePoint.TryParse("not a date", out var bad));
			Assert.Null(bad);
		}
	}
}
