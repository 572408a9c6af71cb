using Xunit;

namespace Sidekik.Tests;

public class PacketsTests
{
    // The streaming packets go out only where a GPU encodes; their layout is checked here.
    [Fact]
    public void StreamingPacketsFollowTheWireFormat()
    {
        Assert.Equal(
            [2, 0, 0, 0, 20, 0, 0, 7, 128, 0, 0, 4, 56, 0, 0, 0, 0, 0, 0, 1, 2, 0, 0, 0, 1],
            Packets.Config(1920, 1080, [0, 0, 0, 1], 258));
        Assert.Equal(
            [3, 0, 0, 0, 11, 1, 0, 0, 0, 0, 0, 0, 0, 9, 0x65, 0x88],
            Packets.Frame([0x65, 0x88], key: true, 9));
        Assert.Equal([4, 0, 0, 0, 8, 0, 0, 0, 0, 0, 1, 0, 0], Packets.Ping(65536));
    }
}
