using System;
using System.Linq;
using System.Net.Sockets;
using System.Diagnostics;
using MessageHandlerSystem;
using Common;
using Common_DataTypes;

class SimulatorScripting : IMessageWindowConverters, ISendBoxConverters, IAutoResponseScripting, IStartStopNotification
{
	// Scripts functions

	// This function is called (if the client supports it) when a binary message log file is loaded
	public void SimulatorFileLoaded()
	{
	}

	// This function is called (if the client supports it) when the application connected to the simulator
	public void SimulatorConnected()
	{
	}
	
	// This function is called (if the client supports it) when the application disconnected from the simulator
	public void SimulatorDisconnected()
	{
    }

	// This function is called for each packet that is received
	// Unless TCP send mode is in use, it is not called for non-UDP packets
	public MessagePacket PacketReceived(DataPacket dataPacket)
	{
        // Modify the packet as needed and return the new packet
        // If null is returned, the packet is ignored
        return null;
	}

	// This function is called for each message that is received
	// The DataBytes portion of the message can be changed, however the MessageID must not be changed
	public MessagePacket MessageReceived(MessagePacket messagePacket)
	{
        // Modify the message as needed and return the new message
        // If null is returned, the packet is ignored
        return messagePacket;
	}
	
	// This function is called for each message that will be displayed in the message window.
	// It can return what should be displayed in the message window (as a string). To keep the message
	// window unchanged the function should return an empty string.
	public string MessageWindowConverter(byte[] data)
	{
    	// Null and zero-length data both return an empty string, so the window keeps its own
    	// display.
    	if (data != null && data.Length > 0)
        {
            string ascii = Helpers.ByteArrayToString(data);
            // BitConverter gives uppercase hex pairs joined by dashes, e.g. bytes 0x41, 0x0A
            // become "41-0A".
            string hex = System.BitConverter.ToString(data);
            string length = data.Length.ToString();
            // Only the text part is trimmed, so edge whitespace in it does not pad the separators.
            // The hex part and the length keep every byte, e.g. three bytes end with "Length:3".
            return ascii.Trim() + " / " + hex + " / Length:" + length;
        }
        return "";
	}

	// This function is called before each message is sent.
	// The text parameter is what the user entered in the send box.
	// The function should convert the text to the data bytes to send
	public byte[] SendBoxConverter(string text)
	{
        return Helpers.StringToByteArray(text);
	}

	// This function is called before the client will auto respond
	// byte[] can be returned as an expected response
	public byte[] PreAutoResponseHandler(MessagePacket messagePacket)
	{
        // Null supplies no expected response.
        return null;
	}

	// This function is called after the client has determined an auto respond is needed
	public byte[] PostAutoResponseHandler(byte[] data)
	{
        // The response bytes pass through unchanged.
        return data;
	}

    // This function is called right before a send data packet is sent to the simulator
    // This allows data manipulation (such as adding a sequence number in the future)
    // Commonly this is used to add a CRC to the data before sending it
	public byte[] SendingBytesManipulationScript(byte[] data)
    {
        // Data is sent unchanged; no CRC is added here.
        return data;
    }
    
    // This function is called when the user presses the play or stop button if the software supports this feature
    public void UserPressedStartStopToolbarButton(StartStopNotification notification)
    {
    }

	public void Break()
	{
		// Without this check a script hitting Break() would stop even with no debugger attached;
		// with it, the call does nothing then.
		if (Debugger.IsAttached)
			Debugger.Break();
	}
}
