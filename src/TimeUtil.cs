using System;

/**
 * Unix timestamps (seconds since 1970-01-01 UTC), as the saved data holds them.
 * 0 is "not set" both ways: it stands for DateTime(0) (Ticks == 0), as Troop and the upgrade timers take it.
 */
public static class TimeUtil {

	static readonly DateTime kUnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	public static uint UtcNowInUnix() {
		return ConvertDateTimeToUnix(DateTime.UtcNow);
	}

	public static DateTime ConvertUnixToDateTime(uint timestamp) {
		return timestamp == 0 ? new DateTime(0) : kUnixEpoch.AddSeconds(timestamp);
	}

	public static uint ConvertDateTimeToUnix(DateTime dateTime) {
		if (dateTime.Kind == DateTimeKind.Local) {
			dateTime = dateTime.ToUniversalTime();
		}
		return dateTime.Ticks == 0 ? 0 : (uint)(dateTime - kUnixEpoch).TotalSeconds;
	}

	public static uint ConvertDateTimeToUnix(long utcTicks) {
		return ConvertDateTimeToUnix(new DateTime(utcTicks, DateTimeKind.Utc));
	}
}
