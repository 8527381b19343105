/*
 * Holds one snapshot of GPS receiver state (status flags, position, fix quality and UTC time) as
 * nullable values, with read-only text properties that turn each value into a display string.
 * Every text property returns "-" when its value is null, so a partly filled snapshot can be shown
 * directly. Coordinates go from signed decimal degrees to degrees-minutes-seconds with a
 * hemisphere letter, and UTC time and date are unpacked from six-digit decimal integers.
 */
using System;

namespace SkySwitchPro.Models
{
    public class GpsData
    {
        public bool GpsOk { get; set; }
        public bool GpsValid { get; set; }
        public bool GpsBatOk { get; set; }

        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Elevation { get; set; }

        public int? Satellites { get; set; }
        public double? Hdop { get; set; }
        public double? Vdop { get; set; }
        public int? SatellitesVisible { get; set; }
        public bool Fix3D { get; set; }
        public int? Snr { get; set; }
        public int? AgeSeconds { get; set; }

        public bool UtcOk { get; set; }

        public uint? UtcHms { get; set; }
        public uint? UtcDate { get; set; }
        
        public int? UtcAgeSeconds { get; set; }
        public int? UtcAgeMilliseconds { get; set; }
        public UtcSource UtcSource { get; set; }

        public bool UtcDateOk { get; set; }
        public int? UtcDateAgeSeconds { get; set; }

        public DateTime? Timestamp { get; set; }

        public string LatitudeText =>
            Latitude == null ? "-" : FormatDms(Latitude.Value, true);

        public string LongitudeText =>
            Longitude == null ? "-" : FormatDms(Longitude.Value, false);

        /// <summary>
        /// The sign picks the hemisphere letter, then the absolute value is split by flooring. For
        /// example, 12.5 gives degrees 12, minutesFull 30.0, minutes 30 and seconds 0, which prints
        /// as 12° 30' 00.00" N.
        /// </summary>
        private static string FormatDms(double value, bool isLatitude)
        {
            char hemisphere = isLatitude
                ? (value >= 0 ? 'N' : 'S')
                : (value >= 0 ? 'E' : 'W');

            double abs = Math.Abs(value);

            int degrees = (int)Math.Floor(abs);
            double minutesFull = (abs - degrees) * 60.0;

            int minutes = (int)Math.Floor(minutesFull);
            double seconds = (minutesFull - minutes) * 60.0;

            // Seconds that would print as 60.00 after rounding to two decimals roll into the next
            // minute. A resulting 60 minutes then rolls into the next degree, so neither field
            // ever shows 60.
            if (Math.Round(seconds, 2) >= 60.0)
            {
                seconds = 0;
                minutes++;
            }

            if (minutes >= 60)
            {
                minutes = 0;
                degrees++;
            }

            // Invariant culture keeps the decimal point in the seconds field the same on every
            // locale.
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0}° {1:D2}' {2:00.00}\" {3}",
                degrees,
                minutes,
                seconds,
                hemisphere);
        }

        public string ElevationText =>
            Elevation == null
            ? "-"
            : $"{Elevation:F1} m";

        public string SatellitesText =>
            Satellites == null
            ? "-"
            : Satellites.Value.ToString();

        public string HdopText =>
            Hdop == null
            ? "-"
            : $"{Hdop:F1}";

        public string SnrText =>
            Snr == null
            ? "-"
            : Snr.Value.ToString();

        public string AgeText =>
            AgeSeconds == null
            ? "-"
            : $"{AgeSeconds}s";

        public string GpsStatusText
        {
            get
            {
                // GpsOk is checked before GpsValid, so lost communication is reported even when
                // GpsValid is still true.
                if (!GpsOk)
                    return "No Communication";

                return GpsValid
                    ? "Valid Fix"
                    : "No Fix";
            }
        }

        public string UtcTimeText
        {
            get
            {
                if (UtcHms == null)
                    return "-";

                // The value packs hours, minutes and seconds as decimal digit pairs, so 93007
                // becomes 09:30:07.
                uint v = UtcHms.Value;

                uint hh = v / 10000;
                uint mm = (v / 100) % 100;
                uint ss = v % 100;

                return $"{hh:D2}:{mm:D2}:{ss:D2}";
            }
        }

        public string UtcDateText
        {
            get
            {
                if (UtcDate == null)
                    return "-";

                // This uses the same digit-pair split as the time, read as year, month and day,
                // and the year gets a fixed "20" prefix.
                uint v = UtcDate.Value;

                uint yy = v / 10000;
                uint mm = (v / 100) % 100;
                uint dd = v % 100;

                return $"20{yy:D2}-{mm:D2}-{dd:D2}";
            }
        }

        public string UtcSourceText
        {
            get
            {
                // Any value other than RMC or GGA shows as NONE.
                return UtcSource switch
                {
                    UtcSource.RMC => "RMC",
                    UtcSource.GGA => "GGA",
                    _ => "NONE"
                };
            }
        }
    }
}
