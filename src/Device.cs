/*
 * Acts as a client for one ONVIF device. Each public call builds a SOAP request through Message,
 * posts it with the shared httpClient and parses the XML reply into result objects.
 * SynchronizeTime stores the device clock offset in diffSeconds. Later calls add that offset to
 * local time before token.Generate builds the security header, so SetCredentials and
 * SynchronizeTime should run before any authenticated call. SOAP faults come back as an
 * Onvif.Exception thrown from httpClient.Post.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Onvif
{  
    public class Device 
    {
        /// <summary>
        /// Discovery fills this from the probe's name scope, with %20 turned into spaces. It stays
        /// empty when the device sends no name.
        /// </summary>
        public string name = "";        
        public string service = "";
        public string ipAddress = "";

        /// <summary>
        /// Device clock minus local clock, in seconds, measured by SynchronizeTime. Until then it
        /// is 0, so tokens carry the unadjusted local time.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double diffSeconds;

        /// <summary>
        /// Internal so that Discovery can point it at the device service URL when it builds a
        /// Device from a probe reply.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal HttpClient httpClient;

        /// <summary>
        /// Holds the credentials that every authenticated call turns into a security string for the
        /// request.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Token token;


        public Device()
        {
            httpClient = new HttpClient();
            token      = new Token();
        }


        /// <summary>
        /// Only stores the credentials in token. Nothing is sent until a later request builds its
        /// security header.
        /// </summary>
        public void SetCredentials(string login, string password)
        {
            token.SetCredentials(login, password);
        }


        /// <summary>
        /// Sends GetSystemDateAndTime without a security header and stores the clock offset. The
        /// reply must contain all six UTC date and time fields, because each node's InnerText is
        /// read directly.
        /// </summary>
        public void SynchronizeTime()
        {
            string soapMessage = Message.GetSystemDateAndTimeMessage();            
            string soapResponse = httpClient.Post(soapMessage);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(soapResponse);

            XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("tds", "http://www.onvif.org/ver10/device/wsdl");
            nsMgr.AddNamespace("tt", "http://www.onvif.org/ver10/schema");

            XmlNode yearNode   = doc.SelectSingleNode("//tds:GetSystemDateAndTimeResponse/tds:SystemDateAndTime/tt:UTCDateTime/tt:Date/tt:Year", nsMgr);
            XmlNode monthNode  = doc.SelectSingleNode("//tds:GetSystemDateAndTimeResponse/tds:SystemDateAndTime/tt:UTCDateTime/tt:Date/tt:Month", nsMgr);
            XmlNode dayNode    = doc.SelectSingleNode("//tds:GetSystemDateAndTimeResponse/tds:SystemDateAndTime/tt:UTCDateTime/tt:Date/tt:Day", nsMgr);
            XmlNode hourNode   = doc.SelectSingleNode("//tds:GetSystemDateAndTimeResponse/tds:SystemDateAndTime/tt:UTCDateTime/tt:Time/tt:Hour", nsMgr);
            XmlNode minuteNode = doc.SelectSingleNode("//tds:GetSystemDateAndTimeResponse/tds:SystemDateAndTime/tt:UTCDateTime/tt:Time/tt:Minute", nsMgr);
            XmlNode secondNode = doc.SelectSingleNode("//tds:GetSystemDateAndTimeResponse/tds:SystemDateAndTime/tt:UTCDateTime/tt:Time/tt:Second", nsMgr);

            int year   = Convert.ToInt32(yearNode.InnerText);
            int month  = Convert.ToInt32(monthNode.InnerText);
            int day    = Convert.ToInt32(dayNode.InnerText);
            int hour   = Convert.ToInt32(hourNode.InnerText);
            int minute = Convert.ToInt32(minuteNode.InnerText);
            int second = Convert.ToInt32(secondNode.InnerText);

            // The fields are UTC, but the DateTime has Kind Unspecified and is compared with local
            // Now, so the difference also absorbs the local UTC offset.
            DateTime deviceDateTime = new DateTime(year, month, day, hour, minute, second);
            DateTime serverDateTime = DateTime.Now;

            // Example: device UTC 10:00:00 against local Now 12:00:05 gives -7205 seconds.
            diffSeconds = (deviceDateTime - serverDateTime).TotalSeconds;
        }


        public DeviceInformation GetInformation()
        {
            DateTime dateTime = DateTime.Now;
            // Local now plus the offset estimates the device's UTC clock. For example, 12:10:05
            // plus -7205 s gives 10:10:00. The same three steps open each authenticated call
            // below.
            dateTime = dateTime.AddSeconds(diffSeconds);
            string security = token.Generate(dateTime);

            string soapMessage  = Message.GetDeviceInformationMessage(security);            
            string soapResponse = httpClient.Post(soapMessage);
            DeviceInformation deviceInformation = new DeviceInformation();
            // Fields of the result stay null for any element the reply lacks.
            deviceInformation.Load(soapResponse);
            return deviceInformation;
        }


        public List<NetworkProtocol> GetNetworkProtocols()
        {
            List<NetworkProtocol> networkProtocols = new List<NetworkProtocol>();
            
            DateTime dateTime = DateTime.Now;
            dateTime = dateTime.AddSeconds(diffSeconds);
            string security    = token.Generate(dateTime);

            string soapMessage = Message.GetNetworkProtocols(security);
            
            string soapResponse = httpClient.Post(soapMessage);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(soapResponse);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("tds", "http://www.onvif.org/ver10/device/wsdl");           
            // Each NetworkProtocols element becomes one entry, so a reply with none yields an
            // empty list.
            XmlNodeList nodeList = doc.SelectNodes("//tds:GetNetworkProtocolsResponse/tds:NetworkProtocols", nsmgr);

            foreach (XmlNode node in nodeList)
            {
                NetworkProtocol networkProtocol = new NetworkProtocol();
                networkProtocol.Load(node);
                networkProtocols.Add(networkProtocol);
            }

            return networkProtocols;
        }


        public List<Profile> GetProfiles()
        {
            List<Profile> profiles = new List<Profile>();
            
            DateTime dateTime = DateTime.Now;
            dateTime = dateTime.AddSeconds(diffSeconds);
            string security = token.Generate(dateTime);

            string soapMessage  = Message.GetProfilesMessage(security);            
            string soapResponse = httpClient.Post(soapMessage);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(soapResponse);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            // Profiles come back in the media namespace, not the device namespace used above.
            nsmgr.AddNamespace("trt", "http://www.onvif.org/ver10/media/wsdl");

            // Every Profiles element found anywhere under the response becomes one Profile, in
            // document order.
            XmlNodeList nodeList = doc.SelectNodes("//trt:GetProfilesResponse/trt:Profiles", nsmgr);

            foreach (XmlNode node in nodeList)
            {
                Profile profile = new Profile();
                profile.Load(node);
                profiles.Add(profile);
            }

            return profiles;
        }



        public MediaUri GetStreamURI(string profileToken)
        {
            DateTime dateTime = DateTime.Now;
            dateTime = dateTime.AddSeconds(diffSeconds);
            string security = token.Generate(dateTime);

            // profileToken goes unchanged into the request, next to the security string.
            string soapMessage = Message.GetStreamURIMessage(security, profileToken);

            string soapResponse = httpClient.Post(soapMessage);
            MediaUri mediaUri = new MediaUri();
            mediaUri.Load(soapResponse);
            return mediaUri;
        }
    }
}
