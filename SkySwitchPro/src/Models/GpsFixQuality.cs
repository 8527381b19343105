/*
 * Ranks a GPS fix as bad, weak or good, in ascending order.
 */
namespace SkySwitchPro.Models;

public enum GpsFixQuality { Bad = 0, Weak = 1, Good = 2 }
