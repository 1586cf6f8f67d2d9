using EtherCatCommunication;

namespace CommunicationSimulator.Tests;

public class EtherCatTests
{
    [Fact]
    public void CommandCodes() => Assert.Equal(12, (int)EtherCatCommand.LRW);
}
