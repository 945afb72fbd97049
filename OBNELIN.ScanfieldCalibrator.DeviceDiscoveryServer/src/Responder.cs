/*
 * Answers multicast discovery searches on port 1900 so that clients can find this device and the
 * address to reach it. Start creates one UDP listener per address family on each eligible network
 * adapter. Each listener gets a reply prebuilt from the adapter's address, the configured serial
 * number and the host name, and runs as a task that shares one cancellation token with the others.
 * Stop cancels that token and waits for the tasks, whose receive loops close their sockets as they
 * exit; Restart runs Stop and then Start. The constructor must run first, because it fills the
 * static host name and serial number that the replies embed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using OBNELIN.ScanfieldCalibrator.Configuration;

namespace OBNELIN.ScanfieldCalibrator.DeviceDiscoveryServer
{
    /// <summary>
    /// Immutable bundle of what one listener task needs: its bound socket, the ready-encoded reply,
    /// the adapter used in log messages and the location string it advertises.
    /// </summary>
    public sealed class UdpServerInfo
    {
        public UdpClient Client { get; }
        public byte[] ResponseData { get; }
        public NetworkInterface Nic { get; }
        public string Location { get; }
        public UdpServerInfo (UdpClient uc, byte[] rd, NetworkInterface ni, string loc)
        {
            Client = uc;
            ResponseData = rd;
            Nic = ni;
            Location = loc;
        }
    }
    
    
    public class Responder : IDisposable
    {
        /// <summary>
        /// IPv4 listeners join this group and IPv6 listeners join the link-local group below; both
        /// kinds bind the port defined after them.
        /// </summary>
        static readonly IPAddress _multicastV4Addr = IPAddress.Parse("239.255.255.250");
        static readonly IPAddress _multicastV6AddrLinkLocal = IPAddress.Parse("FF02::C");
        const int _ssdpPort = 1900;
        
        /// <summary>
        /// Shared by every listener started in one Start call; Stop cancels it, and the next Start
        /// replaces it along with the task list.
        /// </summary>
        static CancellationTokenSource _cts = null;
        static List<Task> _taskList = null;
        /// <summary>
        /// Static but set by the instance constructor; MakeUdpServerInfo reads it when composing
        /// replies, and Run reads it for verbose logging.
        /// </summary>
        static string _hostName = null;
        static string _serialNumber = null;
        
        
        /// <summary>
        /// Off target, a fixed test name is returned. On target, the contents of /etc/hostname are
        /// read through a shell and trimmed, so a trailing newline is dropped. If starting or
        /// reading the process fails, a fixed placeholder is returned instead of an exception.
        /// </summary>
        static string GetHostname()
        {
            if (!DeviceDiscoveryServerProgram.IsRunningOnTarget)
                return "sfc600-test";
                
            try
            {
                // On SFC / Linux the hostname is also known as via "cat /etc/hostname"
                var p = new System.Diagnostics.Process();
                p.StartInfo.FileName = "/bin/sh";
                p.StartInfo.Arguments = "-c \"cat /etc/hostname\"";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                var hostname = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return hostname.Trim();
            }
            catch (Exception e)
            {
                Console.WriteLine("GetHostname() failed: {0}", e.ToString());
                return "sfc???";
            }
        }


        /// <summary>
        /// Returns the first unicast address of the wanted family on the adapter. Any IPv4 address
        /// qualifies, but for IPv6 only link-local or site-local addresses do, so an adapter with
        /// only a global IPv6 address gives null. A null result makes MakeUdpServerInfo skip that
        /// family.
        /// </summary>
        static IPAddress GetLocalAddress (NetworkInterface i, AddressFamily af)
        {
            var properties = i.GetIPProperties();
            foreach (var a in properties.UnicastAddresses)
            {
                if (a.Address.AddressFamily == af)
                {
                    if (af == AddressFamily.InterNetwork)
                        return a.Address;
                    else if (a.Address.IsIPv6LinkLocal || a.Address.IsIPv6SiteLocal)
                        return a.Address;
                }
            }
            return null;
        }


        public Responder ()
        {
            _hostName = GetHostname();
            // Needs the configuration singleton to be loadable; this constructor has no catch, so
            // a failure here propagates to the caller.
            _serialNumber = SFCConfig.Instance.ImagerConfig.SerialNumber;

            if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose)
            {
                Console.WriteLine("hostname: " + _hostName + ", serial number " + _serialNumber);
            }
        }


        /// <summary>
        /// Builds one listener for a family on an adapter. It returns null when the adapter has no
        /// suitable address or when setup throws; in the throwing case any socket already created
        /// is closed, so the port is not held.
        /// </summary>
        static UdpServerInfo MakeUdpServerInfo (AddressFamily af, NetworkInterface nic)
        {
            if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose)
            {
                Console.WriteLine("Making UdpServerInfo for {0} on {1} ...", af, nic.Name);
            }
                
            // The socket binds to the wildcard address rather than to the adapter's address; the
            // multicast join below is what ties it to this adapter.
            IPAddress bindAddress = (af == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any);
            IPAddress multicastAddress = (af == AddressFamily.InterNetworkV6 ?
                                    _multicastV6AddrLinkLocal : _multicastV4Addr);

            UdpClient uc = null;
            try
            {
                var nicAddr = GetLocalAddress(nic, af);
                if (nicAddr != null)
                {
                    uc = new UdpClient(af);
                    // Address reuse must be set before Bind, because every adapter and family
                    // binds the same port; without it, the second listener's Bind would fail with
                    // the address in use.
                    uc.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    uc.ExclusiveAddressUse = false;
                    if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose)
                    {
                        Console.WriteLine("Binding to {0} ...", bindAddress);
                    }
                    uc.Client.Bind (new IPEndPoint(bindAddress, _ssdpPort));
                    
                    if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose)
                    {
                        Console.WriteLine ("Joining multicast group {0} ...", multicastAddress);
                    }
                    // IPv6 joins pick the adapter by the address's scope id, while IPv4 joins pick
                    // it by the adapter's local address.
                    if (af == AddressFamily.InterNetworkV6)
                    {
                        uc.JoinMulticastGroup ((int)nicAddr.ScopeId, multicastAddress);
                    }
                    else
                    {
                        uc.JoinMulticastGroup (multicastAddress, nicAddr);
                    }
                    uc.EnableBroadcast = true;
                     
                    string locationAsString = null;
                    if (nicAddr.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        var address = nicAddr.ToString();
                        // JoinMulticastGroup() on Linux is not OK with "%eth0" extension to the link-local address ... clip it
                        var percentIndex = address.IndexOf("%");
                        if (percentIndex > -1)
                            address = address.Substring(0, percentIndex);
                        locationAsString = @"http://[" + address + "]:9980/";
                    }
                    else
                    {
                        locationAsString = @"http://" + nicAddr.ToString() + ":9980/";
                    }
                    // The reply is an HTTP-style header block ending in a blank line, carrying the
                    // location and a USN built from the serial number and host name. It is encoded
                    // to ASCII once here and resent unchanged for every matching search.
                    var responseString = "HTTP/1.1 200 OK\r\nLOCATION:" + locationAsString +
                                         "\r\nUSN:uuid:Upnp-ScanfieldCalibrator/" + _serialNumber + "/" + _hostName +
                                         "::upnp:rootdevice\r\n\r\n";
                     var responseData = Encoding.ASCII.GetBytes (responseString);
                    
                    return new UdpServerInfo(uc, responseData, nic, locationAsString);
                }
                else
                {
                    Console.WriteLine("Could not get a local address for {0}!", nic.Name);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("makeUdpServerInfo() caught ...");
                Console.WriteLine(e);
                uc?.Close();
            }
            return null;
        }


        /// <summary>
        /// Replaces the token source and task list without stopping earlier listeners, so any
        /// running set must be stopped first, as Restart does.
        /// </summary>
        public static void Start(string iface)
        {
            // Create a new token so we can request cancellation ...
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            _taskList = new List<Task>();
            
            // Look at each network interface ...
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Disqualify down or loopback interfaces, and receive-only interfaces ...
                if (
                        nic.IsReceiveOnly
                     || nic.OperationalStatus == OperationalStatus.Down
                     || nic.Description.StartsWith("lo")
                     || nic.Description.Contains("Loopback")
                   )
                {
                    // Adapters are skipped if they are down or receive-only, or if their
                    // Description starts with "lo" or contains "Loopback".
                    continue;
                }

                // When an interface is named, only adapters whose Description equals it, or equals
                // it followed by ":avahi", are kept; every other adapter is skipped.
                if (!string.IsNullOrEmpty(iface))
                {
                    // Cmd-line override ..? This can be useful if you have many network
                    // interfaces and multicast traffic is picked up on the wrong one ..?
                    if (   nic.Description.Equals(iface)
                        || nic.Description.Equals(iface + ":avahi")
                       )
                        ; // ... OK, accept this interface!
                    else
                        continue;
                }

                // Make two UdpServers per eligible interface: IPv6- (always needs multicast join),
                // and IPv4-based (usually needs multicast join other than for 127.0.0.1) ...
                var ipv6ServerInfo = MakeUdpServerInfo (AddressFamily.InterNetworkV6, nic);
                if (ipv6ServerInfo != null)
                {   
                    // Each listener gets its own task, and all of them watch the same token; the
                    // lambdas capture locals declared inside the loop body, so each task receives
                    // its own server info.
                    _taskList.Add(Task.Run(()=> Run(ipv6ServerInfo, ct)));
                }

                var ipv4ServerInfo = MakeUdpServerInfo (AddressFamily.InterNetwork, nic);
                if (ipv4ServerInfo != null)
                {
                    _taskList.Add(Task.Run(()=> Run(ipv4ServerInfo, ct)));
                }
            }
        }


        /// <summary>
        /// Does nothing before the first Start. Otherwise it cancels the token, which wakes each
        /// Run loop so that the loop closes its socket, and then blocks until every task has ended.
        /// A task fault arrives as an AggregateException and is only logged.
        /// </summary>
        public static void Stop()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                
                try
                {
                    Task.WaitAll(_taskList.ToArray());
                }
                catch (AggregateException ae)
                {
                    Console.WriteLine("Stop() caught ...");
                    Console.WriteLine(ae);
                }
                if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose)
                {
                    Console.WriteLine("All tasks finished.");
                }
            }
        }


        /// <summary>
        /// Stop must come first: the old tasks close their sockets on port 1900 and finish before
        /// Start builds new listeners and replaces the token the old tasks watched.
        /// </summary>
        public static void Restart(string iface)
        {
            Stop();
            Start(iface);
        }


        /// <summary>
        /// Receive loop for one listener. Each pass starts a receive and waits on it with the
        /// token, so cancellation interrupts the wait even though the receive itself has no
        /// timeout. Once cancellation is requested, the socket is closed and the loop ends;
        /// otherwise the datagram is examined. Any exception closes the socket and ends the task,
        /// so that adapter and family stop answering until a restart.
        /// </summary>
        private static void Run(UdpServerInfo udpServerInfo, CancellationToken ct)
        {
            UdpClient udpClient = udpServerInfo.Client;
            byte[] responseData = udpServerInfo.ResponseData;
            NetworkInterface nic = udpServerInfo.Nic;
            string location = udpServerInfo.Location;

            try
            {
                Console.WriteLine ("[{0}] Responder.Run() listening to {1} on {2}.",
                                        Task.CurrentId, udpClient.Client.LocalEndPoint, nic.Name);
                while (!ct.IsCancellationRequested)
                {
                    var receiveTask = udpClient.ReceiveAsync();
                    try
                    {
                        // This will (always) block until we get something to receive, or
                        // we receive a cancelation request ...
                        receiveTask.Wait(ct);
                    }
                    catch (OperationCanceledException oce)
                    {
                        if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose)
                        {
                            Console.WriteLine("[{0}] Responder.Run() caught: {1} ", Task.CurrentId, oce.Message);
                        }
                    }
                    
                    if (ct.IsCancellationRequested)
                    {   try                 { udpClient.Close();    }
                        catch (Exception) { }
                    }
                    else
                    {
                        // ... wakey wakey! We have a message ..?!?
                        var buffer = receiveTask.Result;
                        var request = Encoding.ASCII.GetString (buffer.Buffer);
                        // IPv4 senders seen on an IPv6 socket appear as mapped addresses;
                        // converting them only affects the logged sender, not where the reply
                        // goes.
                        var sender = (buffer.RemoteEndPoint.Address.IsIPv4MappedToIPv6)?
                                                buffer.RemoteEndPoint.Address.MapToIPv4() :
                                                    buffer.RemoteEndPoint.Address;
                        // Only a search whose text begins with M-SEARCH and contains sfcdevice
                        // gets a reply; both checks are case-sensitive.
                        if (request.StartsWith ("M-SEARCH") && request.Contains("sfcdevice"))
                        {
                            // We need to send at least one M-SEARCH
                            // response. In practice, it works best with exactly 3 responses to
                            // an M-SEARCH request.
                            if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose)
                            {
                                Console.WriteLine("[{0}] M-SEARCH from {1} ...", Task.CurrentId, sender.ToString());
                                Console.WriteLine("[{0}] responding with {1}/{2} at {3}", Task.CurrentId, _serialNumber, _hostName,
                                                                location); 
                            }
                            // The reply goes by unicast straight to the requester's endpoint and
                            // is sent three times in a row.
                            udpClient.Send(responseData, responseData.Length, buffer.RemoteEndPoint);
                            udpClient.Send(responseData, responseData.Length, buffer.RemoteEndPoint);
                            udpClient.Send(responseData, responseData.Length, buffer.RemoteEndPoint);
                        }
                        else if (DeviceDiscoveryServerProgram.CmdLineOptions.AllTraffic)
                        {
                            // Other packets are dropped silently unless all-traffic logging is on,
                            // in which case the sender and the full text are printed.
                            Console.WriteLine("[{0}] from {1} ...", Task.CurrentId, sender.ToString());
                            Console.WriteLine("{0}", request);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[{0}] Responder.Run() caught ...", Task.CurrentId);
                Console.WriteLine("{0}", e);
                udpClient.Close();
            }
            
            Console.WriteLine("[{0}] Responder.Run() finished.", Task.CurrentId);
        }


        /// <summary>
        /// Exceptions from Stop are swallowed, so disposal at the end of Main's using block cannot
        /// throw.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Stop();
            }
            catch (Exception)
            {
            }
        }
    }
}
