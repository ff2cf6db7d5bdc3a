/*
 * Posts one SOAP message to the device URL over HTTP and returns the reply body as a string,
 * turning SOAP faults into a thrown Onvif.Exception. Faults arrive in two ways: as an HTTP error
 * status, handled in the WebException catch, or as a Fault element inside a successful reply,
 * checked by ThrowExceptionOnError. SetUrl must supply the URL before Post is called.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;

namespace Onvif
{
    internal class HttpClient
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string url = "";
        

        public void SetUrl(string url)
        {
            this.url = url;
        }


        public string Post(string msg)
        {
            // create request
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(this.url);
            
            request.Method          = "POST";
            request.ProtocolVersion = HttpVersion.Version10;
            
            // encode as UTF-8
            byte[] msgBuffer = Encoding.UTF8.GetBytes(msg);
            
            request.ContentType   = "application/soap+xml; charset=utf-8";
            // The length is counted in encoded bytes, not characters: "é" is one character but two
            // UTF-8 bytes.
            request.ContentLength = msgBuffer.Length;
            Stream requestStream  = request.GetRequestStream();
            requestStream.Write(msgBuffer, 0, msgBuffer.Length);
            requestStream.Close();


            string response = "";

            try 
            {                
                // send request and wait for response
                HttpWebResponse httpResponse = (HttpWebResponse) request.GetResponse();
                Stream responseStream        = httpResponse.GetResponseStream();

                // A successful body is decoded as UTF-8, as the error path below is.
                StreamReader sr = new StreamReader(responseStream, Encoding.UTF8);
                response = sr.ReadToEnd();
                sr.Close();

                responseStream.Close();
                httpResponse.Close();
            }
            catch (WebException ex) 
            {                
                // No response means a transport failure such as a timeout or an unreachable host,
                // so the original WebException is rethrown.
                if (ex.Response == null)
                {
                    throw;
                }

                using (WebResponse errorResponse = ex.Response) 
                {
                    HttpWebResponse httpErrorResponse = (HttpWebResponse) errorResponse;
                    using (Stream data = errorResponse.GetResponseStream()) 
                    {
                        using (StreamReader sr2 = new StreamReader(data)) 
                        {
                            response = sr2.ReadToEnd();
                            
                            Exception exception = new Exception();
                            // StatusCode.ToString gives the enum name, e.g. "BadRequest" for 400
                            // or "InternalServerError" for 500.
                            exception.statusCode = httpErrorResponse.StatusCode.ToString();                            
                            exception.Load(response);

                            // Thrown from inside the catch, so callers see the Onvif.Exception and
                            // not the WebException.
                            throw exception;
                        }
                    }
                }
            }

            // was there an error?
            this.ThrowExceptionOnError(response);

            return response;
        }


        /// <summary>
        /// Requires the body to be well-formed XML, because LoadXml throws otherwise. On a fault,
        /// Load parses the same text again to fill the exception.
        /// </summary>
        private void ThrowExceptionOnError(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("SOAP-ENV", "http://www.w3.org/2003/05/soap-envelope");

            XmlNode node = doc.SelectSingleNode("//SOAP-ENV:Body/SOAP-ENV:Fault", nsMgr);

            if (node != null)
            {                
                Exception exception = new Exception();
                exception.Load(xml);
                throw exception;
            }
        }
    }
}
