/*
 * Represents one entry of a GetNetworkProtocols reply; Load fills it from the NetworkProtocols
 * element that Device passes in.
 */
using System;
using System.Xml; 

namespace Onvif
{
    public class NetworkProtocol
    {   
        public string name    = "";
        public bool enabled;
        /// <summary>
        /// Stays 0 when the element has no Port child.
        /// </summary>
        public int port;


        internal void Load(XmlNode node)
        {            
            foreach (XmlNode xmlNode in node.ChildNodes)
            {
                switch (xmlNode.LocalName)
                {                    
                    case "Name":
                        name = xmlNode.InnerText;
                        break;

                    case "Enabled":
                        enabled = (xmlNode.InnerText == "true"); 
                        break;

                    case "Port":
                        // Each Port child overwrites the field, so with several only the last is
                        // kept. Text that is not numeric makes Convert.ToInt32 throw a
                        // FormatException.
                        port = Convert.ToInt32(xmlNode.InnerText);
                        break;
                }
            }
        }

    }
}
