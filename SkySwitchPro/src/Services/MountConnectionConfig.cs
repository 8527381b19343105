namespace SkySwitchPro.Services;

/// <summary>Reachability state of the mount.</summary>
public enum MountNetworkStatus
{
    /// <summary>Reachability is not known yet.</summary>
    Unknown,
    /// <summary>The mount is reachable.</summary>
    Reachable,
    /// <summary>The mount is not reachable.</summary>
    Unreachable
}

/// <summary>
/// Invalid differs from NotConfigured: values were entered but cannot be used.
/// </summary>
public enum MountConnectionConfigState
{
    NotConfigured,
    Invalid,
    Valid
}
