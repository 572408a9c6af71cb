using Vortice.Direct3D11;
using Xunit;

namespace Sidekik.Tests;

public class FlowControlTests
{
    [Fact]
    public void TheNewestFrameWaitsForRoomThatACumulativeAckMakes()
    {
        var flow = new FlowControl { Window = 2 };
        var tex = Enumerable.Range(0, 4).Select(_ => new ID3D11Texture2D(0)).ToArray();

        Assert.Same(tex[0], flow.Offer(tex[0], 10, out bool deferred)?.Texture);
        Assert.False(deferred);
        Assert.NotNull(flow.Offer(tex[1], 20, out _));
        Assert.Null(flow.Offer(tex[2], 30, out deferred));   // window full: held
        Assert.True(deferred);
        Assert.Null(flow.Offer(tex[3], 40, out _));          // replaces the held frame

        Assert.Null(flow.Ack(5));                             // acknowledges nothing in flight
        var next = flow.Ack(20);                              // 10 and 20 both done
        Assert.Same(tex[3], next?.Texture);
        Assert.Equal(40ul, next?.Micros);
        Assert.NotNull(flow.Offer(tex[0], 50, out _));        // only 40 was in flight
        Assert.Null(flow.Offer(tex[1], 60, out _));
        Assert.Equal(60ul, flow.Ack(40)?.Micros);
        Assert.Null(flow.Ack(50));                            // room again, but 60 went out once

        Assert.NotNull(flow.Offer(tex[2], 70, out _));        // 60 and 70 in flight
        Assert.Null(flow.Offer(tex[3], 75, out _));
        flow.Reset();
        Assert.NotNull(flow.Offer(tex[0], 80, out deferred)); // the window is empty again
        Assert.False(deferred);
        Assert.Null(flow.Ack(100));                           // and the held frame forgotten

        Assert.NotNull(flow.Offer(tex[1], 110, out _));
        Assert.NotNull(flow.Offer(tex[2], 120, out _));
        Assert.Null(flow.Offer(tex[3], 130, out _));          // held
        flow.Window = 3;                                      // as a Pong grows it
        Assert.NotNull(flow.Offer(tex[0], 140, out _));       // newer than the held frame
        Assert.Null(flow.Ack(110));                           // so 130 never goes out after it
    }
}

public class StatsTests
{
    [Fact]
    public void TickTurnsASecondsCountsIntoTheSummaryAndStartsAfresh()
    {
        var stats = new Stats { Link = "USB", RttMs = 12, Window = 4, Tablet = new StatsReport(59, 7.5f) };
        for (int i = 0; i < 3; i++) stats.OnCaptured();
        stats.OnDeferred();
        stats.OnEncoded(100_000);
        stats.OnEncoded(150_000);
        stats.OnEncodeTime(4);
        stats.OnEncodeTime(6);

        stats.Tick();
        Assert.Equal("capture 3 fps, encode 2 fps, 2.0 Mbps, encode 5.0 ms, deferred 1, rtt 12 ms, window 4, "
                     + "tablet 59 fps shown, 7.5 ms decode, link USB", stats.Summary);
        stats.Tick();
        Assert.StartsWith("capture 0 fps, encode 0 fps, 0.0 Mbps, encode 0.0 ms, deferred 0,", stats.Summary);
    }
}
