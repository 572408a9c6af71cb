using Xunit;

namespace Sidekik.Tests;

public class AdbBridgeTests
{
    /// <summary>
    /// A line in the "adb devices -l" format: serial, state, then properties. SessionTests reuses
    /// it for a tablet attached by USB.
    /// </summary>
    internal const string UsbTablet = "R52N0          device product:gts8 model:SM_X706B device:gts8 transport_id:1";

    [Fact]
    public void UsbTabletGetsReverseThenTheApp()
    {
        using var h = new Harness(LinkMode.Auto, UsbTablet);
        h.WaitForFirstPoll();
        // The order is part of the check: the reverse for the port comes before the app is started
        // with that port.
        Assert.Equal(
        [
            $"-s R52N0 reverse tcp:{h.Port} tcp:{h.Port}",
            $"-s R52N0 shell am start -n com.ralnotix.tablet/.MainActivity --es link auto --ei port {h.Port} --es host 127.0.0.1",
        ], h.Calls.Where(c => c != "devices -l"));
        Assert.True(h.Session.Adb.HasUsbDevice);
    }

    [Fact]
    public void WifiModeRemovesTheReverse()
    {
        using var h = new Harness(LinkMode.Wifi, UsbTablet);
        h.WaitForFirstPoll();
        Assert.Equal($"-s R52N0 reverse --remove tcp:{h.Port}", h.Calls.First(c => c != "devices -l"));
        Assert.DoesNotContain($"-s R52N0 reverse tcp:{h.Port} tcp:{h.Port}", h.Calls);
    }

    [Fact]
    public void WirelessTransportOfAUsbTabletIsLeftAlone()
    {
        // The same tablet also listed under a wireless transport; commands should go only to the
        // USB serial.
        using var h = new Harness(LinkMode.Auto, UsbTablet,
            "adb-R52N0-x1._adb-tls-connect._tcp device product:gts8 model:SM_X706B device:gts8 transport_id:2");
        h.WaitForFirstPoll();
        Assert.Contains(h.Calls, c => c.StartsWith("-s R52N0 "));
        Assert.DoesNotContain(h.Calls, c => c.Contains("adb-R52N0"));
    }

    [Fact]
    public void UnauthorizedAndEmulatorDevicesAreLeftAlone()
    {
        using var h = new Harness(LinkMode.Auto, "X1             unauthorized transport_id:3",
            "emulator-5554  device product:sdk_gphone64 model:sdk_gphone64 device:emu64a transport_id:4");
        h.WaitForFirstPoll();
        // Every recorded call is the poll itself, so neither entry got a reverse or a launch.
        Assert.All(h.Calls, c => Assert.Equal("devices -l", c));
        Assert.False(h.Session.Adb.HasUsbDevice);
    }
}
