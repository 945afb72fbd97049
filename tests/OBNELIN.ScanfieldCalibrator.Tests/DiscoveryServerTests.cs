/*
 * Starts the discovery server inside a private network namespace holding one veth pair, and sends
 * it SSDP M-SEARCH datagrams from a socket bound in that namespace. The Discovery constructor does
 * the namespace setup, the server start and the socket creation on a single thread, because the
 * namespace belongs to that thread. It skips the test when the kernel refuses the namespace.
 * Search sends to the SSDP multicast group and collects replies until the socket stays silent for
 * one second.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace OBNELIN.ScanfieldCalibrator.Tests;

/// <summary>Job 13: the discovery server, with its client, in a network namespace of the test's own.</summary>
public class DiscoveryServerTests
{
    private const string Serial = "0815";
    private static readonly IPEndPoint Group = new(IPAddress.Parse("239.255.255.250"), 1900);
    /// <summary>
    /// The expected reply gives the location on sfc0's address at port 9980. Its USN is built from
    /// the serial written to ImagerConfig.json and this machine's hostname.
    /// </summary>
    private static readonly string Reply = "HTTP/1.1 200 OK\r\nLOCATION:http://" + Discovery.Address + ":9980/\r\nUSN:uuid:Upnp-ScanfieldCalibrator/"
        + Serial + "/" + File.ReadAllText("/etc/hostname").Trim() + "::upnp:rootdevice\r\n\r\n";

    /// <summary>
    /// The server started on a thread that first moves into a new network namespace with a veth pair
    /// sfc0 (10.77.0.1, multicast on) and sfc1 (no IPv4 address); the process and the client socket
    /// made on that thread stay in it, so no datagram reaches this machine's own interfaces.
    /// </summary>
    private sealed class Discovery : IDisposable
    {
        public const string Address = "10.77.0.1";
        public ProgramProcess Process { get; private set; } = null!;
        public UdpClient Client { get; private set; } = null!;

        [DllImport("libc", SetLastError = true)]
        private static extern int unshare(int flags);

        public Discovery(string arguments)
        {
            Directory.CreateDirectory("/home/sfc/Configs");
            File.WriteAllText("/home/sfc/Configs/ImagerConfig.json", $"{{\"SerialNumber\":\"{Serial}\"}}");
            // Set on the thread and read after Join, which makes the thread's write visible here.
            var refused = 0;
            var thread = new Thread(() =>
            {
                if (unshare(0x40000000) != 0) // CLONE_NEWNET
                {
                    refused = Marshal.GetLastPInvokeError();
                    return;
                }
                foreach (var ip in new[] { "link set lo up", "link add sfc0 type veth peer name sfc1", $"addr add {Address}/24 dev sfc0", "link set sfc0 multicast on up", "link set sfc1 up" })
                    ProgramProcess.Run("ip", ip);
                Process = new ProgramProcess("OBNELIN.ScanfieldCalibrator.DeviceDiscoveryServer", "OBNELIN.ScanfieldCalibrator.DeviceDiscoveryServer", arguments);
                // Port 0 lets the system pick a free port on sfc0's address, and replies come back
                // to this socket.
                Client = new UdpClient(new IPEndPoint(IPAddress.Parse(Address), 0));
            });
            thread.Start();
            thread.Join();
            // When unshare failed, Process is still null at this point, so the skip must come
            // before the wait below. Skip.If only counts as a skip in a SkippableFact.
            Skip.If(refused != 0, $"this machine refuses a network namespace (unshare: errno {refused}); the discovery server is not started on the real network");
            if (!Process.WaitForOutput("listening to 0.0.0.0:1900 on sfc0"))
                throw new Exception("Discovery server did not come up:\n" + Process.Output);
        }

        /// <summary>Sends the request to the SSDP group and returns the replies heard within a second.</summary>
        public List<string> Search(string request)
        {
            var data = Encoding.ASCII.GetBytes(request);
            Client.Send(data, data.Length, Group);
            var replies = new List<string>();
            var from = new IPEndPoint(IPAddress.Any, 0);
            // The timeout applies to each Receive, so the loop runs until one second passes with
            // no datagram. The SocketException thrown then ends the loop.
            Client.Client.ReceiveTimeout = 1000;
            try { while (true) replies.Add(Encoding.ASCII.GetString(Client.Receive(ref from))); }
            catch (SocketException) { }
            return replies;
        }

        public void Dispose()
        {
            Client?.Dispose();
            Process?.Stop();
            Process?.Dispose();
        }
    }

    [SkippableFact]
    public void MSearchForSfcdeviceGetsThreeRepliesOnTheGivenInterfaceOnly()
    {
        using var server = new Discovery("-v -i sfc0");
        var replies = server.Search("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nST: urn:sfcdevice\r\n\r\n");
        // One search must get three identical replies. sfc1 has no IPv4 address and -i sfc0 is
        // given, so sfc1 must not appear in the output.
        Assert.Equal(new[] { Reply, Reply, Reply }, replies);
        Assert.DoesNotContain("sfc1", server.Process.Output);
    }

    [SkippableFact]
    public void OtherTrafficGetsNoReplyAndIsPrintedWithItsSenderUnderA()
    {
        using var server = new Discovery("-a");
        Assert.Empty(server.Search("M-SEARCH * HTTP/1.1\r\nST: ssdp:all\r\n\r\n"));
        Assert.True(server.Process.WaitForOutput($"from {Discovery.Address} ...\nM-SEARCH * HTTP/1.1\nST: ssdp:all", 5000), server.Process.Output);
    }

    [SkippableFact]
    public void BadOptionKeepsTheDefaultsAndSighupRestartsTheListeners()
    {
        // The unparsable option is reported but the server keeps running with its defaults. Those
        // include sfc1, so it logs that sfc1 has no local address.
        using var server = new Discovery("--bogus");
        Assert.Contains("FATAL: Could not parse command-line args: --bogus", server.Process.Output);
        Assert.True(server.Process.WaitForOutput("Could not get a local address for sfc1!", 5000), server.Process.Output);

        server.Process.Signal("HUP");
        Assert.True(server.Process.WaitForOutput("finished."), server.Process.Output);
        // Split gives three parts only once the listening line has appeared twice: once from the
        // first start and once after the HUP restart.
        Assert.True(SpinWait.SpinUntil(() => server.Process.Output.Split("listening to 0.0.0.0:1900 on sfc0").Length == 3, 10000), server.Process.Output);
        Assert.Equal(new[] { Reply, Reply, Reply }, server.Search("M-SEARCH * HTTP/1.1\r\nST: urn:sfcdevice\r\n\r\n"));

        Assert.Equal(0, server.Process.Stop());
        Assert.Contains("Dying gracefully of SIGTERM", server.Process.Output);
    }
}
