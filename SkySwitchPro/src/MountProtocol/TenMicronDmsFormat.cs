using System.Globalization;

namespace SkySwitchPro.MountProtocol
{
    /// <summary>
    /// Degree/minute/second text as the mount reads and writes it, for example "+48*08:14".
    /// </summary>
    public static class TenMicronDmsFormat
    {
        /// <summary>sDD*MM:SS, always signed; seconds are rounded and carried into minutes and degrees.</summary>
        public static string FormatLatitude(double latitude) => Format(latitude, 2);

        /// <summary>sDDD*MM:SS, always signed; seconds are rounded and carried into minutes and degrees.</summary>
        public static string FormatLongitude(double longitude) => Format(longitude, 3);

        private static string Format(double value, int degreeDigits)
        {
            var sign = value < 0 ? "-" : "+";
            // Rounding the whole value to seconds first lets 59.6" carry into the next minute.
            long totalSeconds = (long)Math.Round(Math.Abs(value) * 3600.0, MidpointRounding.AwayFromZero);
            long degrees = totalSeconds / 3600;
            long minutes = totalSeconds % 3600 / 60;
            long seconds = totalSeconds % 60;
            return sign + degrees.ToString(new string('0', degreeDigits), CultureInfo.InvariantCulture)
                + "*" + minutes.ToString("00", CultureInfo.InvariantCulture)
                + ":" + seconds.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads sD*M, sD*M:S or sD*M:S.s into decimal degrees; null when the text is malformed.
        /// </summary>
        public static double? ParseDm(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var s = text.Trim();
            double sign = 1;
            if (s[0] is '+' or '-')
            {
                sign = s[0] == '-' ? -1 : 1;
                s = s[1..];
            }

            var star = s.IndexOf('*');
            if (star <= 0)
                return null;

            var minuteParts = s[(star + 1)..].Split(':');
            if (minuteParts.Length > 2
                || !int.TryParse(s[..star], NumberStyles.None, CultureInfo.InvariantCulture, out var degrees)
                || !int.TryParse(minuteParts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
                || minutes >= 60)
                return null;

            double seconds = 0;
            if (minuteParts.Length == 2
                && (!double.TryParse(minuteParts[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out seconds)
                    || seconds >= 60))
                return null;

            return sign * (degrees + minutes / 60.0 + seconds / 3600.0);
        }
    }
}
