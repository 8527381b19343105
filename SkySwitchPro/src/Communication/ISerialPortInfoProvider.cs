/*
 * Declares the lookup returning port names of attached CH340 adapters.
 */
using System.Collections.Generic;

namespace SkySwitchPro.Communication;

public interface ISerialPortInfoProvider
{
    IReadOnlyCollection<string> GetCh340PortNames();
}
