namespace SkySwitchPro.Communication;

/// <summary>
/// The serial link in all its roles: state and events, and the command channel.
/// </summary>
public interface IDeviceConnection : IDeviceEvents, IDeviceCommandChannel
{
}
