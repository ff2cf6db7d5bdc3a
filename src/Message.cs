/*
 * Builds the SOAP 1.2 request text sent to cameras. Each public method wraps one ONVIF device or
 * media request, or a WS-Discovery probe, in the shared envelope. Pieces are joined as raw
 * strings, so the security header passed in must already be well-formed XML; only the profile
 * token is escaped here. The request builders return plain strings, and only the probe comes back
 * as a Message, whose ToByteArray gives the bytes to send.
 */
using System;
using System.Security;
using System.Text;

namespace Onvif
{
    internal class Message
    {
        /// <summary>
        /// Each request element declares one of these as its default namespace. A device request
        /// placed under MEDIA, or the reverse, is a different qualified name to the receiver.
        /// </summary>
        private const string DEVICE     = "http://www.onvif.org/ver10/device/wsdl";
        private const string MEDIA      = "http://www.onvif.org/ver10/media/wsdl";
        private const string SCHEMA     = "http://www.onvif.org/ver10/schema";
        private const string ADDRESSING = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        private const string DISCOVERY  = "http://schemas.xmlsoap.org/ws/2005/04/discovery";

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string xml;


        private Message(string xml)
        {
            this.xml = xml;
        }


        public byte[] ToByteArray()
        {
            // GetBytes writes no byte order mark. The bytes are plain UTF-8, matching the encoding
            // declared in the prolog.
            return Encoding.UTF8.GetBytes(xml);
        }


        /// <summary>
        /// A SOAP 1.2 envelope with header (such as the security header) and body as given.
        /// </summary>
        private static string Envelope(string header, string body)
        {
            // Nothing is escaped at this level. An empty header still yields a valid empty Header
            // element, which is how unauthenticated requests are built.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                   "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\">" +
                   "<s:Header>" + header + "</s:Header>" +
                   "<s:Body>" + body + "</s:Body>" +
                   "</s:Envelope>";
        }


        public static string GetSystemDateAndTimeMessage()
        {
            // Carries no security header, so the camera's clock can be read before any token has
            // to be stamped with it.
            return Envelope("", "<GetSystemDateAndTime xmlns=\"" + DEVICE + "\"/>");
        }


        public static string GetDeviceInformationMessage(string security)
        {
            return Envelope(security, "<GetDeviceInformation xmlns=\"" + DEVICE + "\"/>");
        }


        public static string GetNetworkProtocols(string security)
        {
            return Envelope(security, "<GetNetworkProtocols xmlns=\"" + DEVICE + "\"/>");
        }


        public static string GetProfilesMessage(string security)
        {
            return Envelope(security, "<GetProfiles xmlns=\"" + MEDIA + "\"/>");
        }


        public static string GetStreamURIMessage(string security, string profileToken)
        {
            // Stream type and transport are fixed to unicast RTP over RTSP, and only the token
            // varies. The token is escaped so that a value such as a&b is sent as a&amp;b and
            // cannot break the XML.
            return Envelope(security,
                "<GetStreamUri xmlns=\"" + MEDIA + "\">" +
                "<StreamSetup>" +
                "<Stream xmlns=\"" + SCHEMA + "\">RTP-Unicast</Stream>" +
                "<Transport xmlns=\"" + SCHEMA + "\"><Protocol>RTSP</Protocol></Transport>" +
                "</StreamSetup>" +
                "<ProfileToken>" + SecurityElement.Escape(profileToken) + "</ProfileToken>" +
                "</GetStreamUri>");
        }


        /// <summary>
        /// A WS-Discovery Probe for NetworkVideoTransmitter devices, with a fresh MessageID.
        /// </summary>
        public static Message GetDiscoveryProbeMessage()
        {
            // The GUID is new on every call. WS-Discovery replies echo it in RelatesTo, which ties
            // each reply to this probe.
            return new Message(Envelope(
                "<Action xmlns=\"" + ADDRESSING + "\">" + DISCOVERY + "/Probe</Action>" +
                "<MessageID xmlns=\"" + ADDRESSING + "\">uuid:" + Guid.NewGuid() + "</MessageID>" +
                "<To xmlns=\"" + ADDRESSING + "\">urn:schemas-xmlsoap-org:ws:2005:04:discovery</To>",
                "<Probe xmlns=\"" + DISCOVERY + "\">" +
                "<Types xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">dn:NetworkVideoTransmitter</Types>" +
                "</Probe>"));
        }
    }
}
