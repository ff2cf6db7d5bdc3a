/*
 * Holds the stream address from a GetStreamUri reply. Load finds the MediaUri element in the media
 * namespace and copies its children by local name.
 */
using System;
using System.Xml;

namespace Onvif
{   
    public class MediaUri
    {
        public string uri = "";
        /// <summary>
        /// Both flags stay false unless the reply sets them.
        /// </summary>
        public bool invalidAfterConnect;
        public bool invalidAfterReboot;

        /// <summary>
        /// Kept as the raw text the device sent, without parsing.
        /// </summary>
        public string timeout = "";



        internal void Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("trt", "http://www.onvif.org/ver10/media/wsdl");

            // The reply must contain this element, because its children are enumerated without a
            // null check.
            XmlNode node = doc.SelectSingleNode("//trt:GetStreamUriResponse/trt:MediaUri", nsmgr);            
            
            foreach (XmlNode xmlNode in node.ChildNodes)
            {
                switch (xmlNode.LocalName)
                {                    
                    case "Uri":
                        uri = xmlNode.InnerText;
                        break;

                    case "InvalidAfterConnect":
                        // Only the exact text "true" sets the flag; "1" or "TRUE" leave it false.
                        invalidAfterConnect = (xmlNode.InnerText == "true");
                        break;

                    case "InvalidAfterReboot":
                        invalidAfterReboot = (xmlNode.InnerText == "true");
                        break;

                    case "Timeout":
                        timeout = xmlNode.InnerText;
                        break;
                }
            }
        }
    }    

}
