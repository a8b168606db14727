using System;

namespace Norvorio.Payment.Services.Extensions
{
    public static class DateTimeExtension
    {
        public static DateTime? ToBrazilianTimeZone(this DateTime? neutralZoneDateTime)
        {
            if (!neutralZoneDateTime.HasValue)
            {
                return null;
            }

            // Converts from UTC to the server's local zone, so the result is Brazilian time only
            // when the host runs in that zone. Null input returns null.
            return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(neutralZoneDateTime.Value, TimeZoneInfo.Utc.Id, TimeZoneInfo.Local.Id);
        }
        /// <summary>
        /// Same conversion for non-nullable values.
        /// </summary>
        public static DateTime ToBrazilianTimeZone(this DateTime neutralZoneDateTime)
        {
            return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(neutralZoneDateTime, TimeZoneInfo.Utc.Id, TimeZoneInfo.Local.Id);
        }
    }
}
