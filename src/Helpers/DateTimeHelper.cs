using System;
using System.Globalization;

namespace MELDADEX.Central.ObjectFactory.Helpers
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// 24-hour clock, Gregorian calendar and ':' separators whatever the thread culture.
        /// Fractional seconds and any offset are dropped.
        /// </summary>
        private static string SQLDateTimeFormatInfo = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Formats a date and time in the format used for SQL statements.
        /// </summary>
        /// <param name="source">The source. </param>
        /// <returns>New format</returns>
        public static string ToSQLDateTime(this DateTime source)
        {
            return source.ToString(SQLDateTimeFormatInfo, CultureInfo.InvariantCulture);
        }
    }
}
