using System.Globalization;

namespace MELDADEX.Central.ObjectFactory.Helpers
{
    public static class DecimalHelper
    {
        /// <summary>
        /// A fixed "." decimal separator keeps the output independent of the thread culture.
        /// </summary>
        private static NumberFormatInfo SQLDecimalFormatInfo = new NumberFormatInfo() { NumberDecimalSeparator = "." , NumberGroupSeparator = ",", };

        /// <summary>
        /// Method to give a normal string, double and decimal a CultureInfo type of NumberFormatInfo.
        /// </summary>
        /// <param name="source">The source. </param>
        /// <returns>New format</returns>
        public static string ToSQLString(this double source)
        {
            // "f" uses NumberDecimalDigits, which is 2 for a new NumberFormatInfo. For example,
            // 3.14159 becomes "3.14".
            return string.Format(SQLDecimalFormatInfo, "{0:f}", source);
        }

        /// <summary>
        /// Method to give a normal string, double and decimal a CultureInfo type of NumberFormatInfo.
        /// </summary>
        /// <param name="source">The source. </param>
        /// <returns>New format</returns>
        public static string ToSQLString(this decimal source)
        {
            // Up to ten decimals, with trailing zeros dropped and no grouping. For example,
            // 1234.5000 becomes "1234.5".
            return string.Format(SQLDecimalFormatInfo, "{0:0.##########}", source);
        }
    }
}
