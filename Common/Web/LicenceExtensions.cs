using System;

namespace ElreRo.Common.Extensions
{
    public static class LicenceExtensions
    {
        /// <summary>
        /// Milliseconds since 1970-01-01 UTC as a UTC date; null stays null.
        /// </summary>
        public static DateTime? ConvertToUTCDate(this long? milliseconds)
        {
            return milliseconds == null ? (DateTime?)null : DateTimeOffset.FromUnixTimeMilliseconds(milliseconds.Value).UtcDateTime;
        }
    }
}
