// Stand-in for the IXXAT VCI4 .NET API: the members ICanDevices_IXXAT_V3 calls. The VCI4 driver is Windows-only and
// not installed here, so opening the server fails as the real API does without its driver.
using System;
using System.Collections;

namespace Ixxat.Vci4
{
	public interface IVciDevice
	{
		object UniqueHardwareId { get; }
		string Description { get; }
		Bal.IBalObject OpenBusAccessLayer();
	}

	public interface IVciDeviceManager
	{
		IEnumerable GetDeviceList();
	}

	public sealed class VciServer
	{
		private VciServer() { }
		public IVciDeviceManager DeviceManager => throw new DllNotFoundException("the IXXAT VCI4 driver (vcinet) is not installed.");
		public static VciServer Instance() => new VciServer();
	}
}

namespace Ixxat.Vci4.Bal
{
	public interface IBalObject : IDisposable
	{
		IDisposable OpenSocket(byte portNumber, Type socketType);
	}
}

namespace Ixxat.Vci4.Bal.Can
{
	public interface ICanSocket { }
}
