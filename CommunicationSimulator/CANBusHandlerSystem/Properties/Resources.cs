namespace CANBusHandlerSystem.Properties
{
	// The CAN windows' image resources; the art is missing, so every member is the program's embedded blank placeholder.
	internal static class Resources
	{
		internal static Bitmap deleteFlat_16 => Blank();
		internal static Bitmap upFlat_16 => Blank();
		internal static Bitmap downFlat_16 => Blank();
		internal static Bitmap copyFlat_16 => Blank();

		private static Bitmap Blank() => CommunicationSimulator.Properties.Resources.Blank();
	}
}
