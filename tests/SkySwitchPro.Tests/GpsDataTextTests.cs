/*
 * Checks how GpsData formats coordinates and the packed UTC fields as text.
 */
using SkySwitchPro.Models;
using Xunit;

namespace SkySwitchPro.Tests;

public class GpsDataTextTests
{
    [Fact]
    public void CoordinatesCarryRoundedSecondsAndNameTheirHemisphere()
    {
        var gps = new GpsData { Latitude = -33.999999, Longitude = 11.576124 };

        // At -33.999999 the seconds round to 60 and carry over into 34 degrees south; 0.576124
        // degrees is 34 minutes 34.05 seconds.
        Assert.Equal("34° 00' 00.00\" S", gps.LatitudeText);
        Assert.Equal("11° 34' 34.05\" E", gps.LongitudeText);
        Assert.Equal("-", new GpsData().LatitudeText);
    }

    [Fact]
    public void PackedUtcTimeAndDateReadAsHhmmssAndYymmdd()
    {
        var gps = new GpsData { UtcHms = 203015, UtcDate = 261214 };

        Assert.Equal("20:30:15", gps.UtcTimeText);
        Assert.Equal("2026-12-14", gps.UtcDateText);
    }
}
