/*
 * Static helpers convert between DateTime and Unix-epoch counts of seconds or milliseconds, and
 * give time-unit constants, min, max and clamp for TimeSpan and DateTime, and TimeSpan scaling and
 * ratio. Conversions take the tick difference from UnixEpoch and divide it, so partial units are
 * cut off. DateTime.MaxValue is mapped to and from fixed sentinel counts so that it survives a
 * round trip.
 */
using System;

namespace BrisaTec.Util {
	// Provides various transforms for handling simple conversions and parsing times.
	// To control time, use IGameTimeManager
	// To control dates, use IDateTimeProvider
    public static class XTime {

		#region Constants
		// End of time
		public const long Infinity = -1;

		public const long MillisecondsPerSecond = 1000;
		public const long MillisecondsPerMinute = MillisecondsPerSecond * SecondsPerMinute;
		public const long MillisecondsPerHour = MillisecondsPerMinute * MinutesPerHour;
		/// <summary>
		/// The value is 1000 × 60 × 60 × 24 = 86,400,000; consts may refer to ones declared further
		/// down because they are evaluated at compile time.
		/// </summary>
		public const long MillisecondsPerDay = MillisecondsPerHour * HoursPerDay;

		public const long SecondsPerMinute = 60;
		public const long SecondsPerHour = SecondsPerMinute * MinutesPerHour;
		public const long SecondsPerDay = SecondsPerHour * HoursPerDay;

		public const long MinutesPerHour = 60;
		public const long HoursPerDay = 24;
		#endregion

		#region Epoch

		public static long Milliseconds {
			// Integer division of ticks drops the sub-millisecond remainder, so 15,999 ticks count
			// as 1 millisecond.
			get { return (DateTime.UtcNow - UnixEpoch).Ticks / TimeSpan.TicksPerMillisecond; }
		}

		public static long Seconds {
			get { return (DateTime.UtcNow - UnixEpoch).Ticks / TimeSpan.TicksPerSecond; }
		}

		/// <summary>
		/// Must stay above the two DateTimeMaxValue fields, because static initializers run in text
		/// order and those fields would otherwise subtract a default year-one DateTime.
		/// </summary>
		public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Uses a 12-hour clock with no AM/PM marker, so 14:05 local shows as 2:05.
		/// </summary>
		public static string ShortLocalTimeString => DateTime.Now.ToString("h:mm");

		#endregion

		#region Date & TimeSpan conversions

		private static long dateTimeToMilliseconds(DateTime time) {
			return (time - UnixEpoch).Ticks / TimeSpan.TicksPerMillisecond;
		}

		/// <summary>
		/// Unlike DateTimeToTimestampSeconds, the Kind is not converted here; the ticks are
		/// measured as they stand.
		/// </summary>
		public static long ToTimestampMilliseconds(DateTime dateTime) {
			// DateTime can only store until the year 9999 => we map it to DateTimeMaxValueInMilliseconds
			if (dateTime == DateTime.MaxValue) {
				return DateTimeMaxValueInMilliseconds;
			}
			return dateTimeToMilliseconds(dateTime);
		}

		public static readonly long DateTimeMaxValueInMilliseconds = dateTimeToMilliseconds(DateTime.MaxValue);

		public static DateTime TimestampMillisecondsToDateTime(long milliseconds) {
			// The sentinel drops MaxValue's sub-millisecond ticks, so adding it back to UnixEpoch
			// would land just short of MaxValue; this check returns the exact value instead.
			if (milliseconds == DateTimeMaxValueInMilliseconds) {
				return DateTime.MaxValue;
			}

			return UnixEpoch + TimeSpan.FromMilliseconds(milliseconds);
		}

		public static DateTime TimestampSecondsToDateTime(long seconds) {
			if (seconds == DateTimeMaxValueInSeconds) {
				return DateTime.MaxValue;
			}

			// For example, 60 seconds is 600,000,000 ticks, giving 00:01:00 UTC on the epoch day.
			return UnixEpoch + new TimeSpan(seconds * TimeSpan.TicksPerSecond);
		}

		private static long dateTimeToSeconds(DateTime time) {
			return (time - UnixEpoch).Ticks / TimeSpan.TicksPerSecond;
		}

		public static long DateTimeToTimestampSeconds(DateTime dateTime) {
			if (dateTime.Kind != DateTimeKind.Utc) {
				// Local and Unspecified values are shifted to UTC before they are measured from
				// the UTC epoch.
				dateTime = dateTime.ToUniversalTime();
			}
			return dateTimeToSeconds(dateTime);
		}

		public static readonly long DateTimeMaxValueInSeconds = dateTimeToSeconds(DateTime.MaxValue);

		#endregion

		#region Min/Max/Clamp

		// Min and Max are not defined for C# primitive types TimeSpan and DateTime
		public static TimeSpan Min(TimeSpan a, TimeSpan b) {
			return a.Ticks < b.Ticks ? a : b;
		}

		public static DateTime Min(DateTime a, DateTime b) {
			// On a tie the second argument is returned, as in the other Min and Max overloads.
			return a < b ? a : b;
		}

		public static TimeSpan Max(TimeSpan a, TimeSpan b) {
			return a.Ticks > b.Ticks ? a : b;
		}

		public static DateTime Max(DateTime a, DateTime b) {
			return a > b ? a : b;
		}

		// NOTE: Unity has a MathFunc with clamp functions for floats, doubles, and ints. Only TimeSpan and DateTime are defined here.
		public static DateTime Clamp(DateTime value, DateTime min, DateTime max) {
			// Min is tested first, so if min exceeds max, values below min return min and all
			// others return max.
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}

		public static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max) {
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}
		#endregion

		#region Arithmetic
		// mostly for syntax consistency
		public static TimeSpan Multiply(TimeSpan value, int multiplier) {
			return TimeSpan.FromTicks(value.Ticks * multiplier);
		}

		public static TimeSpan Multiply(TimeSpan value, double multiplier) {
			// The cast truncates toward zero: 3 ticks times 0.5 gives 1 tick.
			return TimeSpan.FromTicks((long)(value.Ticks * multiplier));
		}

		// returns a/b
		public static double Divide(TimeSpan dividend, TimeSpan divisor) {
			// Uses double division, so 90 minutes over one hour gives 1.5, and a zero divisor
			// yields infinity or NaN instead of throwing.
			return dividend.Ticks/((double)divisor.Ticks);
		}
		#endregion
    }
}
