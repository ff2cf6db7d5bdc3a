/*
 * Holds one media profile's name and token, read from an XML profile node. Load takes the token
 * attribute and the text of a child with the local name Name.
 */
using System;
using System.Xml;

namespace Onvif
{
    public class Profile
    {
        public string name  = "";
        public string token = "";


        internal void Load(XmlNode node)
        {
            // A Profiles element without a token attribute leaves token empty.
            token = ((XmlElement) node).GetAttribute("token");

            foreach (XmlNode xmlNode in node.ChildNodes)
            {
                // Matching on LocalName accepts any prefix or namespace. A second Name child would
                // overwrite the first.
                switch (xmlNode.LocalName)
                {
                    case "Name":
                        name = xmlNode.InnerText;
                        break;
                }
            }
        }
    }
}
