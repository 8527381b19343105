namespace SkySwitchPro.Models
{
    /// <summary>
    /// Unknown until the device reports the mount power line.
    /// </summary>
    public enum MountPowerState { Unknown, Off, On }

    /// <summary>
    /// Answer to MNT: the mount's power state.
    /// </summary>
    public class MountStatus
    {
        public MountPowerState PowerState { get; set; } = MountPowerState.Unknown;
    }
}
