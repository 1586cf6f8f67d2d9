using System.Collections.Generic;

namespace CanCommunication
{
	/// <summary>A driver family that lists its attached CAN devices.</summary>
	public interface ICanDevices
	{
		List<ICanDevice> ScanForDevices();
	}
}
