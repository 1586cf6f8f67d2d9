/*
 * Opens a session for each device found by a fresh discovery across all registered drivers.
 */
using System.Collections.Generic;
using System.Linq;

namespace CanCommunication
{
	public sealed class CanDeviceScanner { public List<ICanDevice> ScanForDevices() => CanDeviceRegistry.Discover().Devices.Select(d => d.CreateSession()).ToList(); }
}
