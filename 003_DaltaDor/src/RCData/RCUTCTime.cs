/*
 * Converts between DateTime values and counts of milliseconds from the epoch built in utcFromDate,
 * and formats such counts as strings. utcFromDate and now reach the count through universal time.
 * dateFromUtc goes back by adding MILLISECONDS_FROM_1_TO_1601 and turning milliseconds into ticks,
 * then converts to local time unless toLocal is false. The string helpers all go through
 * dateFromUtc, so nonzero counts show local time.
 */
using System;

namespace DaltaDor.RCData
{
    public class RCUTCTime
    {

        private static long MILLISECONDS_FROM_1_TO_1601 = 50491123200000L;

        private static DateTime dateWithMillisecondsSince1601(long milliseconds, bool toLocal)
        {
            // convert milliseconds to ticks ( hundreds of nanoseconds )
            DateTime date = new DateTime((milliseconds + MILLISECONDS_FROM_1_TO_1601) * TimeSpan.TicksPerMillisecond);

            // Convert universal date time to local date time
            if (toLocal) { return date.ToLocalTime(); }
            return date;
        }

        private static long millisecondsSince1601(DateTime date)
        {
            return date.Ticks / TimeSpan.TicksPerMillisecond - MILLISECONDS_FROM_1_TO_1601;
        }

        public static long utcFromDate(DateTime date)
        {
            DateTime epoch = new DateTime(1601, 1, 1);
            return (long)(date.ToUniversalTime() - epoch).TotalMilliseconds;
        }

        /// <summary>
        /// A count of 0 returns DateTime.UtcNow, not the epoch, and that value is not converted
        /// even when toLocal is true. A count of 1000 gives the epoch plus one second.
        /// </summary>
        public static DateTime dateFromUtc(long utc, bool toLocal = true)
        {
            if (utc == 0)
                return DateTime.UtcNow;
            return dateWithMillisecondsSince1601(utc, toLocal);
        }

        public static string utcToTimeStr(long utc)
        {
            DateTime date = dateFromUtc(utc);

            return date.ToShortTimeString();
        }

        public static string utcToDateStr(long utc)
        {
            DateTime date = dateFromUtc(utc);

            return date.ToShortDateString();
        }

        public static long now()
        {
            return utcFromDate(DateTime.Now);
        }

        public static string utcToLongDateStr(long utc)
        {
            DateTime date = dateFromUtc(utc);

            return date.ToString("yyyy-MM-dd");
        }

        public static string utcToStr(long utc)
        {
            DateTime date = dateFromUtc(utc);

            return date.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        public static string utcHHmmssToStr(long utc)
        {
            DateTime date = dateFromUtc(utc);

            return date.ToString("HH:mm:ss.fff");
        }
    }
}
