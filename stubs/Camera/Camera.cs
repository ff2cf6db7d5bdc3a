// A stand-in IP camera for the library's tests and example only, not a real camera: it answers a
// WS-Discovery Probe on UDP 127.0.0.1:3702 and the library's SOAP requests over HTTP on
// 127.0.0.1:port, computing each answer from the request and its settings.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace Stubs
{
    public class Camera : IDisposable
    {
        public const string Manufacturer    = "Stand-in";
        public const string Model           = "Loopback Camera";
        public const string FirmwareVersion = "1.0.0";
        public const string HardwareId      = "LC-1";
        public static readonly string[][] Profiles = { new[] { "Profile_1", "MainStream" }, new[] { "Profile_2", "SubStream" } };

        private const string SOAP      = "http://www.w3.org/2003/05/soap-envelope";
        private const string NAMESPACES = "xmlns:env=\"" + SOAP + "\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\" " +
            "xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\" xmlns:tt=\"http://www.onvif.org/ver10/schema\" " +
            "xmlns:ter=\"http://www.onvif.org/ver10/error\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
            "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\"";

        private readonly string user, password, name;
        private readonly int port;
        private readonly double clockOffsetSeconds;
        private UdpClient udp;
        private HttpListener http;

        public Camera(string user, string password, string name, int port, double clockOffsetSeconds = 0)
        {
            this.user = user;
            this.password = password;
            this.name = name;
            this.port = port;
            this.clockOffsetSeconds = clockOffsetSeconds;
        }

        public string SerialNumber { get { return "SN" + port; } }

        private DateTime Now { get { return DateTime.UtcNow.AddSeconds(clockOffsetSeconds); } }

        public void Start()
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 3702));
            http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/onvif/device_service/");
            http.Start();
            new Thread(ReceiveProbes) { IsBackground = true }.Start();
            new Thread(ServeRequests) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            udp.Close();
            http.Close();
        }

        private static XmlNamespaceManager Namespaces(XmlDocument doc)
        {
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("env", SOAP);
            nsMgr.AddNamespace("a", "http://schemas.xmlsoap.org/ws/2004/08/addressing");
            nsMgr.AddNamespace("d", "http://schemas.xmlsoap.org/ws/2005/04/discovery");
            nsMgr.AddNamespace("trt", "http://www.onvif.org/ver10/media/wsdl");
            nsMgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            nsMgr.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
            return nsMgr;
        }

        private static string Envelope(string header, string body)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><env:Envelope " + NAMESPACES + "><env:Header>" + header +
                   "</env:Header><env:Body>" + body + "</env:Body></env:Envelope>";
        }

        private void ReceiveProbes()
        {
            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] packet;
                try
                {
                    packet = udp.Receive(ref sender);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    return;
                }

                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(Encoding.UTF8.GetString(packet));
                }
                catch (XmlException)
                {
                    continue;
                }
                XmlNamespaceManager nsMgr = Namespaces(doc);
                XmlNode messageId = doc.SelectSingleNode("/env:Envelope/env:Header/a:MessageID", nsMgr);
                if (messageId == null || doc.SelectSingleNode("/env:Envelope/env:Body/d:Probe", nsMgr) == null)
                {
                    continue;
                }

                string reply = Envelope(
                    "<a:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches</a:Action>" +
                    "<a:MessageID>uuid:" + Guid.NewGuid() + "</a:MessageID>" +
                    "<a:RelatesTo>" + Escape(messageId.InnerText) + "</a:RelatesTo>",
                    "<d:ProbeMatches><d:ProbeMatch>" +
                    "<a:EndpointReference><a:Address>urn:uuid:" + Guid.NewGuid() + "</a:Address></a:EndpointReference>" +
                    "<d:Types>dn:NetworkVideoTransmitter</d:Types>" +
                    "<d:Scopes>onvif://www.onvif.org/name/" + Escape(name.Replace(" ", "%20")) +
                    " onvif://www.onvif.org/hardware/" + HardwareId + "</d:Scopes>" +
                    "<d:XAddrs>http://169.254." + (port / 256) + "." + (port % 256) + "/onvif/device_service" +
                    " http://127.0.0.1:" + port + "/onvif/device_service</d:XAddrs>" +
                    "<d:MetadataVersion>1</d:MetadataVersion>" +
                    "</d:ProbeMatch></d:ProbeMatches>");
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                udp.Send(bytes, bytes.Length, sender);
            }
        }

        private void ServeRequests()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = http.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                int status = 200;
                string reply;
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    reply = Answer(body);
                }
                catch (FaultException fault)
                {
                    status = 400;
                    reply = Envelope("", "<env:Fault><env:Code><env:Value>env:Sender</env:Value><env:Subcode><env:Value>" + fault.Subcode +
                        "</env:Value></env:Subcode></env:Code><env:Reason><env:Text xml:lang=\"en\">" + Escape(fault.Message) +
                        "</env:Text></env:Reason></env:Fault>");
                }

                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/soap+xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(string body)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(body);
            XmlNamespaceManager nsMgr = Namespaces(doc);
            XmlNode request = doc.SelectSingleNode("/env:Envelope/env:Body/*", nsMgr);
            string action = (request != null) ? request.LocalName : "";

            if (action == "GetSystemDateAndTime")
            {
                DateTime now = Now;
                return Envelope("", "<tds:GetSystemDateAndTimeResponse><tds:SystemDateAndTime><tt:DateTimeType>Manual</tt:DateTimeType>" +
                    "<tt:DaylightSavings>false</tt:DaylightSavings><tt:UTCDateTime>" +
                    "<tt:Time><tt:Hour>" + now.Hour + "</tt:Hour><tt:Minute>" + now.Minute + "</tt:Minute><tt:Second>" + now.Second + "</tt:Second></tt:Time>" +
                    "<tt:Date><tt:Year>" + now.Year + "</tt:Year><tt:Month>" + now.Month + "</tt:Month><tt:Day>" + now.Day + "</tt:Day></tt:Date>" +
                    "</tt:UTCDateTime></tds:SystemDateAndTime></tds:GetSystemDateAndTimeResponse>");
            }

            Authenticate(doc, nsMgr);

            switch (action)
            {
                case "GetDeviceInformation":
                    return Envelope("", "<tds:GetDeviceInformationResponse><tds:Manufacturer>" + Manufacturer + "</tds:Manufacturer>" +
                        "<tds:Model>" + Model + "</tds:Model><tds:FirmwareVersion>" + FirmwareVersion + "</tds:FirmwareVersion>" +
                        "<tds:SerialNumber>" + SerialNumber + "</tds:SerialNumber><tds:HardwareId>" + HardwareId + "</tds:HardwareId>" +
                        "</tds:GetDeviceInformationResponse>");

                case "GetNetworkProtocols":
                    return Envelope("", "<tds:GetNetworkProtocolsResponse>" + Protocol("HTTP", true, port) + Protocol("RTSP", true, 554) +
                        Protocol("HTTPS", false, 443) + "</tds:GetNetworkProtocolsResponse>");

                case "GetProfiles":
                    return Envelope("", "<trt:GetProfilesResponse>" +
                        string.Concat(Profiles.Select(p => "<trt:Profiles token=\"" + p[0] + "\" fixed=\"true\"><tt:Name>" + p[1] + "</tt:Name></trt:Profiles>")) +
                        "</trt:GetProfilesResponse>");

                case "GetStreamUri":
                    XmlNode token = request.SelectSingleNode("trt:ProfileToken", nsMgr);
                    string profileToken = (token != null) ? token.InnerText : "";
                    if (!Profiles.Any(p => p[0] == profileToken))
                    {
                        throw new FaultException("ter:InvalidArgVal", "No profile with token '" + profileToken + "'");
                    }
                    return Envelope("", "<trt:GetStreamUriResponse><trt:MediaUri><tt:Uri>rtsp://127.0.0.1:554/" + profileToken + "</tt:Uri>" +
                        "<tt:InvalidAfterConnect>false</tt:InvalidAfterConnect><tt:InvalidAfterReboot>true</tt:InvalidAfterReboot>" +
                        "<tt:Timeout>PT60S</tt:Timeout></trt:MediaUri></trt:GetStreamUriResponse>");

                default:
                    // Only five actions are answered. Every other request faults with
                    // ActionNotSupported, whereas a real ONVIF device also implements other
                    // mandatory operations such as GetCapabilities.
                    throw new FaultException("ter:ActionNotSupported", "Action '" + action + "' is not supported");
            }
        }

        private static string Protocol(string name, bool enabled, int port)
        {
            return "<tds:NetworkProtocols><tt:Name>" + name + "</tt:Name><tt:Enabled>" + (enabled ? "true" : "false") +
                   "</tt:Enabled><tt:Port>" + port + "</tt:Port></tds:NetworkProtocols>";
        }

        /// <summary>
        /// Accepts a UsernameToken for this camera's user whose PasswordDigest is
        /// Base64(SHA-1(nonce + Created + password)) and whose Created lies within 60 s of its clock.
        /// </summary>
        private void Authenticate(XmlDocument doc, XmlNamespaceManager nsMgr)
        {
            const string TOKEN = "/env:Envelope/env:Header/wsse:Security/wsse:UsernameToken/";
            XmlNode username = doc.SelectSingleNode(TOKEN + "wsse:Username", nsMgr);
            XmlNode digest   = doc.SelectSingleNode(TOKEN + "wsse:Password", nsMgr);
            XmlNode nonce    = doc.SelectSingleNode(TOKEN + "wsse:Nonce", nsMgr);
            XmlNode created  = doc.SelectSingleNode(TOKEN + "wsu:Created", nsMgr);

            DateTime createdTime;
            bool accepted = username != null && digest != null && nonce != null && created != null &&
                username.InnerText == user &&
                DateTime.TryParseExact(created.InnerText, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out createdTime) &&
                Math.Abs((Now - createdTime).TotalSeconds) <= 60;

            if (accepted)
            {
                byte[] nonceBytes = Convert.FromBase64String(nonce.InnerText);
                byte[] rest = Encoding.UTF8.GetBytes(created.InnerText + password);
                using (SHA1 sha1 = SHA1.Create())
                {
                    accepted = Convert.ToBase64String(sha1.ComputeHash(nonceBytes.Concat(rest).ToArray())) == digest.InnerText;
                }
            }

            if (!accepted)
            {
                throw new FaultException("ter:NotAuthorized", "Sender not authorized");
            }
        }

        private static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }

        private class FaultException : Exception
        {
            public readonly string Subcode;

            public FaultException(string subcode, string reason) : base(reason)
            {
                Subcode = subcode;
            }
        }
    }
}
