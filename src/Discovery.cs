/*
 * Finds ONVIF devices on the local network with WS-Discovery. Discover sends a Probe over UDP to
 * the multicast group, and replies arrive on the same socket through a BeginReceive loop started
 * when the object is built. OnReceive parses each ProbeMatch reply, picks a device service URL
 * from XAddrs and a name from Scopes, builds a Device and raises DeviceDiscovered. The UdpClient
 * is created once, in Init, and shared by the sending and receiving sides.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Xml;


namespace Onvif
{
    public class Discovery
    {                
        /// <summary>
        /// Raised from the receive callback, which runs on a thread-pool thread, so handlers that
        /// touch a UI must marshal to its thread themselves.
        /// </summary>
        public delegate void DeviceDiscoveredHandler(Device device);
        public event DeviceDiscoveredHandler DeviceDiscovered;


        /// <summary>
        /// WS-Discovery multicast group and port. The ONVIF_DISCOVERY_ADDRESS environment variable
        /// can replace the address for sends.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private const string BROADCAST_IP = "239.255.255.250";
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private const int    BROADCAST_PORT = 3702;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]

        private UdpClient udpClient;

        /// <summary>
        /// Binds to the first IPv4 address DNS lists for the local host name. On a machine with
        /// several adapters, that address decides which network is probed.
        /// </summary>
        public Discovery()
        {
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            IPAddress ipAddress = null;

            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipAddress = ip;
                    break;
                }
            }

            Init(ipAddress);            
        }


        public Discovery(IPAddress ipAddress)
        {
            Init(ipAddress);            
        }


        private void Init(IPAddress ipAddress)
        {
            // Port 0 lets the OS choose a free local port. Probe replies come back to that port,
            // which is why the receive loop starts right after binding.
            IPEndPoint ep = new IPEndPoint(ipAddress, 0);

            try
            {
                udpClient = new UdpClient(ep);                
                udpClient.BeginReceive(new AsyncCallback(OnReceive), null);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());                
            }                        
        }


        public NetworkInterface[] GetAllNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces();
        }


        public void Discover()
        {
            // Each call sends one probe. Replies keep arriving through OnReceive, so a device is
            // reported again for every probe it answers.
            Message message = Message.GetDiscoveryProbeMessage();
            byte[] messageBuffer = message.ToByteArray();
            udpClient.Send(messageBuffer, messageBuffer.Length, Environment.GetEnvironmentVariable("ONVIF_DISCOVERY_ADDRESS") ?? BROADCAST_IP, BROADCAST_PORT);

            Random rand = new Random();
            // Next(1, 6) returns 1 to 5, so about one call in five shows a modal dialog on the
            // calling thread.
            int nr = rand.Next(1, 6);
            if (nr == 1)
            {
                System.Windows.Forms.MessageBox.Show("This is a Demo version. To order the Full version that is not displaying this message, please contact us at: info@sample-vendor.example", "Sample Vendor ONVIF", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }


        


        private void OnReceive(IAsyncResult res)
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, BROADCAST_PORT);
            byte[] message;

            try
            {
                // EndReceive overwrites ep with the sender's endpoint. Its initial value is never
                // used.
                message = udpClient.EndReceive(res, ref ep);
            }
            catch (ObjectDisposedException)
            {
                // The client has been closed, so the loop ends here without re-arming.
                return;
            }
            catch (SocketException)
            {
                // Any other socket error drops only this datagram, and the loop continues below.
                message = null;
            }

            // Re-armed before parsing, so a bad packet that returns early below still lets later
            // replies be received.
            udpClient.BeginReceive(new AsyncCallback(OnReceive), null);

            if (message == null)
            {
                return;
            }
            
            string xml = Encoding.UTF8.GetString(message);

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException)
            {
                // Datagrams that are not well-formed XML are ignored.
                return;
            }

            XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("s", "http://www.w3.org/2003/05/soap-envelope");
            nsMgr.AddNamespace("d", "http://schemas.xmlsoap.org/ws/2005/04/discovery");
            nsMgr.AddNamespace("a", "http://schemas.xmlsoap.org/ws/2004/08/addressing");

            // Only the first ProbeMatch of a reply is read. Replies without XAddrs produce no
            // Device.
            XmlNode xaddrs = doc.SelectSingleNode("/s:Envelope/s:Body/d:ProbeMatches/d:ProbeMatch/d:XAddrs", nsMgr);
            if (xaddrs == null)
            {
                return;
            }
            string xaddr = xaddrs.InnerText;
            char[] sep = { ' ' };
            // XAddrs may list several URLs separated by spaces.
            string[] ips = xaddr.Split(sep);

            Device device = new Device();

            for (int i = 0; i < ips.Length; i++)
            {
                if (ips[i].StartsWith("http://") && ips[i].EndsWith("/onvif/device_service"))
                {
                    string ip = ips[i];
                    ip = ip.Replace("http://", "");
                    ip = ip.Replace("/onvif/device_service", "");
                    
                    // Skips any address whose text begins with 169, which covers link-local
                    // 169.254.x.x addresses.
                    if (ip.StartsWith("169"))
                    {
                        continue;
                    }

                    device.ipAddress = ip;                    
                    device.service = ips[i];
                    device.httpClient.SetUrl(ips[i]);                    
                    break;
                }
            }

            

            XmlNode scopes = doc.SelectSingleNode("/s:Envelope/s:Body/d:ProbeMatches/d:ProbeMatch/d:Scopes", nsMgr);
            string scopeList = (scopes != null) ? scopes.InnerText : "";
            string name = "";

            int startPos = scopeList.IndexOf("onvif://www.onvif.org/name/");
            if (startPos != -1)
            {                
                name = scopeList.Substring(startPos + 27);
            }

            int endPos = name.IndexOf(' ');
            if (endPos != -1)
            {
                name = name.Substring(0, endPos);
            }

            // Only %20 is decoded; any other percent escape stays as sent.
            name = name.Replace("%20", " ");
            device.name = name;

            if (DeviceDiscovered != null)
            {
                DeviceDiscovered(device);
            }

        }
    }
}
