/*
 * Holds the identity fields of a GetDeviceInformation reply and fills them by matching the
 * children of the response element by local name.
 */
using System.Xml;

namespace Onvif
{        
    public class DeviceInformation
    {
        /// <summary>
        /// All five fields start as null and stay null when the reply omits their element.
        /// </summary>
        public string manufacturer;
        public string model;        
        public string firmwareVersion;
        public string serialNumber;
        public string hardwareId;


        internal void Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("tds", "http://www.onvif.org/ver10/device/wsdl");

            // The // search finds the response anywhere in the envelope. Without it, Load returns
            // and leaves every field untouched.
            XmlNode node = doc.SelectSingleNode("//tds:GetDeviceInformationResponse", nsmgr);
            if (node != null)
            {
                foreach (XmlNode xmlNode in node.ChildNodes)
                {
                    // LocalName ignores the prefix, so whatever prefix the device uses still
                    // matches. Unknown children are skipped, and a repeated element overwrites the
                    // earlier value.
                    switch (xmlNode.LocalName)
                    {
                        case "Manufacturer":
                            manufacturer = xmlNode.InnerText;
                            break;
                        case "Model":
                            model = xmlNode.InnerText;
                            break;
                        case "FirmwareVersion":
                            firmwareVersion = xmlNode.InnerText;
                            break;
                        case "SerialNumber":
                            serialNumber = xmlNode.InnerText;
                            break;
                        case "HardwareId":
                            hardwareId = xmlNode.InnerText;
                            break;
                    }
                }
            }
        }
    }

}
