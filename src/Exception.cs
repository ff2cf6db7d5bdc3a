/*
 * Carries the details of a SOAP 1.2 fault, and within this namespace it hides System.Exception.
 * HttpClient creates one, sets statusCode for HTTP errors, calls Load with the reply body and
 * throws it. Load walks the children of the Fault element and hands Code, Reason and Detail to one
 * helper each, which copy text into the public fields.
 */
using System;
using System.Xml;

namespace Onvif 
{
    public class Exception : System.Exception 
    {
        /// <summary>
        /// Name of the HTTP status for error replies, e.g. "InternalServerError". It stays empty
        /// when the fault came in a successful reply.
        /// </summary>
        public string statusCode = "";
        public string reason = "";
        public string detail = "";
               
        /// <summary>
        /// Stays null unless the fault has a Code element.
        /// </summary>
        public Code code;

        public class Code 
        {
            public string value = "";
            public string subCode = "";
        }


        /// <summary>
        /// Reads the Fault element; without one (an HTTP error with some other XML body) only
        /// statusCode is set.
        /// </summary>
        internal void Load(string xmlResponse)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlResponse);

            XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("SOAP-ENV", "http://www.w3.org/2003/05/soap-envelope");

            // Matching goes by namespace URI, so any prefix bound to the SOAP 1.2 envelope
            // namespace works. A SOAP 1.1 fault would not match.
            XmlNode node = doc.SelectSingleNode("//SOAP-ENV:Body/SOAP-ENV:Fault", nsMgr);            
            if (node == null)
            {
                return;
            }
            
            foreach (XmlNode xmlNode in node.ChildNodes)
            {
                switch(xmlNode.LocalName)
                {
                    case "Code":
                        LoadCode(xmlNode);
                        break;
                    
                    case "Reason":
                        LoadReason(xmlNode);
                        break;

                    case "Detail":
                        LoadDetail(xmlNode);
                        break;
                }
            }
        }


        private void LoadCode(XmlNode node)
        {
            // A new Code is created for each Code element, and LoadSubcode relies on it being set
            // before it writes subCode.
            code = new Code();

            foreach (XmlNode xmlNode in node.ChildNodes)
            {
                switch (xmlNode.LocalName)
                {
                    case "Value":
                        code.value = xmlNode.InnerText;
                        break;
                    case "Subcode":
                        LoadSubcode(xmlNode);
                        break;
                }
            }
        }


        private void LoadSubcode(XmlNode node)
        {
            foreach (XmlNode xmlNode in node.ChildNodes)
            {
                switch (xmlNode.LocalName)
                {
                    case "Value":
                        // InnerXml keeps any markup or escaped characters in the subcode value as
                        // written, unlike the InnerText used elsewhere.
                        code.subCode = xmlNode.InnerXml;
                        break;                    
                }
            }
        }


        private void LoadReason(XmlNode node)
        {
            foreach (XmlNode xmlNode in node.ChildNodes)
            {
                switch (xmlNode.LocalName)
                {
                    case "Text":
                        // With several Text children, for example one per language, the last one
                        // wins.
                        reason = xmlNode.InnerText;
                        break;
                }
            }
        }


        private void LoadDetail(XmlNode node)
        {
            foreach (XmlNode xmlNode in node.ChildNodes)
            {
                switch (xmlNode.LocalName)
                {
                    // Only a direct Text child is read. Other detail content leaves detail empty.
                    case "Text":
                        detail = xmlNode.InnerText;
                        break;
                }
            }
        }
    }    
}
