using System;

namespace Norvorio.Payment.Services.Extensions
{
    public static class DateTimeExtension
    {
        // Windows names the zone by its standard name; other hosts (Mono) by its IANA name.
        private static readonly string BrazilianTimeZoneId = Environment.OSVersion.Platform == PlatformID.Win32NT ? "E. South America Standard Time" : "America/Sao_Paulo";

        public static DateTime? ToBrazilianTimeZone(this DateTime? neutralZoneDateTime)
        {
            if (!neutralZoneDateTime.HasValue)
            {
                return null;
            }

            // Converts from UTC to Brazilian time, whatever the server's local zone. Null input
            // returns null.
            return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(neutralZoneDateTime.Value, TimeZoneInfo.Utc.Id, BrazilianTimeZoneId);
        }
        /// <summary>
        /// Same conversion for non-nullable values.
        /// </summary>
        public static DateTime ToBrazilianTimeZone(this DateTime neutralZoneDateTime)
        {
            return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(neutralZoneDateTime, TimeZoneInfo.Utc.Id, BrazilianTimeZoneId);
        }
    }
}
