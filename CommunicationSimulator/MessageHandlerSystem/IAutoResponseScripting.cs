using Common;
using Common_DataTypes;

namespace MessageHandlerSystem;

/// <summary>
/// Callbacks a user script (class SimulatorScripting) offers to the auto-response system; MessageHandler calls them by name.
/// </summary>
public interface IAutoResponseScripting
{
    void SimulatorFileLoaded();
    void SimulatorConnected();
    void SimulatorDisconnected();
    MessagePacket PacketReceived(DataPacket dataPacket);
    MessagePacket MessageReceived(MessagePacket messagePacket);
    byte[] PreAutoResponseHandler(MessagePacket messagePacket);
    byte[] PostAutoResponseHandler(byte[] data);
    byte[] SendingBytesManipulationScript(byte[] data);
}
