/*
 * Registers a _screenmachine._tcp DNS-SD service for this machine, with TXT keys v and port. Start
 * builds the service instance from the machine name and primary IPv4, then sends a register
 * request asynchronously and learns the result through a callback. The request buffer and the
 * delegate are kept in fields because the native side uses them after Start returns; Stop
 * deregisters with that same buffer. Every failure is logged and skipped.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace Sidekik;

/// <summary>
/// Advertises the Screen Machine service over DNS-SD so Windows appears in the
/// tablet's discovery list. Uses the OS mDNS responder (DnsService* API).
/// Registration is best-effort: if it fails, the PC's IP can still be typed
/// on the tablet.
/// </summary>
internal class MdnsAdvertiser
{
    /// <summary>
    /// DnsServiceRegister returns this when the request was accepted and the outcome will come
    /// through the callback.
    /// </summary>
    private const uint DNS_REQUEST_PENDING = 9506;

    private nint _request;   // DNS_SERVICE_REGISTER_REQUEST
    private nint _instance;  // DNS_SERVICE_INSTANCE
    private nint _ip4;
    /// <summary>
    /// The native code only holds a function pointer, so this field keeps the delegate from being
    /// garbage-collected.
    /// </summary>
    private RegisterComplete? _callback; // kept alive for the native callback

    public void Start(int port)
    {
        try
        {
            string host = Environment.MachineName;
            string? ip = Lan.PrimaryIPv4();

            _ip4 = Marshal.AllocHGlobal(4);
            // GetAddressBytes is in network order. ToInt32 followed by WriteInt32 puts the same
            // four bytes into memory unchanged. Without an address, no IPv4 pointer is passed.
            if (ip is not null) Marshal.WriteInt32(_ip4, BitConverter.ToInt32(IPAddress.Parse(ip).GetAddressBytes(), 0));

            // The 2 is the count of TXT key/value pairs that follow.
            _instance = DnsServiceConstructInstance(
                $"{host}._screenmachine._tcp.local", $"{host}.local", ip is not null ? _ip4 : nint.Zero, nint.Zero,
                (ushort)port, 0, 0, 2, new[] { "v", "port" }, new[] { "1", port.ToString() });
            if (_instance == nint.Zero) { Marshal.FreeHGlobal(_ip4); Log.Warn("mdns: could not construct the service instance"); return; }

            _callback = (status, _, _) =>
            {
                if (status == 0) Log.Info($"mdns: advertising {host}._screenmachine._tcp");
                else Log.Warn($"mdns: registration status {status}");
            };

            var req = new DNS_SERVICE_REGISTER_REQUEST
            {
                Version = 1,
                pServiceInstance = _instance,
                pRegisterCompletionCallback = Marshal.GetFunctionPointerForDelegate(_callback),
            };
            // The struct is copied to unmanaged memory that is never freed here, so it stays valid
            // for the async registration and for Stop.
            _request = Marshal.AllocHGlobal(Marshal.SizeOf<DNS_SERVICE_REGISTER_REQUEST>());
            Marshal.StructureToPtr(req, _request, false);

            // Any return value other than pending is only logged; the callback reports the final
            // status.
            uint result = DnsServiceRegister(_request, nint.Zero);
            if (result != DNS_REQUEST_PENDING)
                Log.Warn($"mdns: DnsServiceRegister returned {result}; on Wi-Fi type the PC's IP on the tablet");
        }
        catch (Exception e)
        {
            Log.Warn($"mdns unavailable ({e.Message}); on Wi-Fi type the PC's IP on the tablet");
        }
    }

    public void Stop()
    {
        // If registration never got as far as allocating a request, there is nothing to
        // deregister.
        try { if (_request != nint.Zero) DnsServiceDeRegister(_request, nint.Zero); } catch { }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DNS_SERVICE_REGISTER_REQUEST
    {
        public uint Version, InterfaceIndex;
        public nint pServiceInstance, pRegisterCompletionCallback, pQueryContext, hCredentials;
        public int unicastEnabled;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void RegisterComplete(uint status, nint context, nint instance);

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode)]
    private static extern nint DnsServiceConstructInstance(string serviceName, string hostName, nint ip4, nint ip6,
        ushort port, ushort priority, ushort weight, uint propCount, string[] keys, string[] values);

    [DllImport("dnsapi.dll")]
    private static extern uint DnsServiceRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll")]
    private static extern uint DnsServiceDeRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll")]
    private static extern void DnsServiceFreeInstance(nint instance);
}
