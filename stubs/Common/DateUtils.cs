/*
 * Stand-in for the host library's date helpers: FHIR date text to DateTime and back, and the
 * request throttle.
 */
using System;
using System.Globalization;
using System.Threading;

namespace Common
{
    public static class DateUtils
    {
        private static readonly string[] FhirFormats =
        {
            "yyyy", "yyyy-MM", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyyMMdd"
        };

        /// <summary>
        /// Waits until minimumGapMs have passed since the last throttled request and returns the
        /// time this one may go.
        /// </summary>
        public static DateTime Throttle(DateTime last, DateTime now, int minimumGapMs)
        {
            var wait = last.AddMilliseconds(minimumGapMs) - now;
            if (wait <= TimeSpan.Zero)
                return now;
            Thread.Sleep(wait);
            return now + wait;
        }

        /// <summary>
        /// Parses a FHIR date or date-time; text that does not parse gives DateTime.MinValue. A
        /// value with an offset is given in local time.
        /// </summary>
        public static DateTime FhirDateToDate(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return DateTime.MinValue;
            if (DateTimeOffset.TryParseExact(text.Trim(), FhirFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value))
                return text.Length > 19 && (text.EndsWith("Z") || text.LastIndexOfAny(new[] { '+', '-' }) > 10) ? value.LocalDateTime : value.DateTime;
            return DateTime.MinValue;
        }

        public static DateTime FhirToDateTime(this string text) => FhirDateToDate(text);

        public static string ToFhirDateString(this DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// A date with no time of day is written as a date alone.
        /// </summary>
        public static string ToFhirDateOrDateTime(this DateTime date) =>
            date == DateTime.MinValue ? null
            : date.TimeOfDay == TimeSpan.Zero ? ToFhirDateString(date)
            : date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        public static DateTimeOffset? ToNullableDateTimeOffset(this DateTime date) =>
            date == DateTime.MinValue ? (DateTimeOffset?)null : new DateTimeOffset(date);
    }
}
