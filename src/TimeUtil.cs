using System;

/**
 * Unix timestamps (seconds since 1970-01-01 UTC), as the saved data holds them.
 */
public static class TimeUtil {

	static readonly DateTime kUnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	public static uint UtcNowInUnix() {
		return ConvertDateTimeToUnix(DateTime.UtcNow);
	}

	public static DateTime ConvertUnixToDateTime(uint timestamp) {
		return kUnixEpoch.AddSeconds(timestamp);
	}

	public static uint ConvertDateTimeToUnix(DateTime dateTime) {
		if (dateTime.Kind == DateTimeKind.Local) {
			dateTime = dateTime.ToUniversalTime();
		}
		return (uint)(dateTime - kUnixEpoch).TotalSeconds;
	}

	public static uint ConvertDateTimeToUnix(long utcTicks) {
		return ConvertDateTimeToUnix(new DateTime(utcTicks, DateTimeKind.Utc));
	}
}
