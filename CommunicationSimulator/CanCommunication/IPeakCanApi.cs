namespace CanCommunication
{
	/// <summary>The PCAN-Basic calls the PEAK device uses (a seam for the native library).</summary>
	internal interface IPeakCanApi
	{
		uint Get(ushort channel, byte parameter, byte[] buffer);
		uint Set(ushort channel, byte parameter, uint value);
		uint Initialize(ushort channel, ushort baud);
		uint Uninitialize(ushort channel);
		uint Status(ushort channel);
		uint Read(ushort channel, byte[] message, byte[] timestamp);
		uint Write(ushort channel, byte[] message);
		string Error(uint status);
	}
}
