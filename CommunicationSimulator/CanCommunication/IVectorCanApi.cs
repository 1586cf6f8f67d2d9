namespace CanCommunication
{
	/// <summary>The Vector XL driver calls the Vector device uses (a seam for the native library).</summary>
	internal interface IVectorCanApi
	{
		void OpenDriver();
		void CloseDriver();
		byte[] GetConfiguration();
		int OpenPort(ulong mask, out ulong permission);
		void ClosePort(int port);
		void SetBitrate(int port, ulong mask, uint rate);
		void SetMode(int port, ulong mask);
		void Activate(int port, ulong mask);
		void Deactivate(int port, ulong mask);
		int Receive(int port, byte[] message);
		ulong Time(int port);
		void Transmit(int port, ulong mask, byte[] message);
	}
}
