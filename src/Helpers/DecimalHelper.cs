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
            // Up to ten decimals, with trailing zeros dropped and no grouping, as for a decimal. For
            // example, 3.14159 stays "3.14159".
            return string.Format(SQLDecimalFormatInfo, "{0:0.##########}", source);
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
