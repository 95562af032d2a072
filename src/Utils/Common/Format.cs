using System;
using System.Globalization;

namespace PELDEBEX.Utils.Common
{
    public static class Format
    {
        /// <summary>
        /// ISO 8601 text of the time, with its fraction of a second and its offset or Z.
        /// </summary>
        public static string FormatISODateTime(DateTime dateTime)
        {
            return dateTime.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
