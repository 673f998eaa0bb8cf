/*
 * Sends SOAP calls through the FileOperationsLnClient service proxy, using a prebuilt envelope
 * file. Each public method loads the file at filein into a SOAP 1.1 message, hands that message
 * and the fileout path to a SimpleEndpointBehavior on the client's endpoint, sets the TLS
 * protocol, and then invokes the typed operation. On success the client is closed; on any
 * exception it is aborted and the exception is rethrown.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using Console_getPrivateLNData.ServiceFSS;
using System.ServiceModel.Description;
using System.Xml;
using System.IO;

namespace ExportLib {
    public class CallService
    {
        /// <summary>
        /// regnum, lnCode and snils go to the typed operation, while the envelope read from filein
        /// goes only to the endpoint behavior.
        /// </summary>
        public static void call_ServiceFSS_getPrivateLNData(string filein, string fileout, string regnum, string lnCode, string snils)
        {
            Message preparedMessage = GetNewMessage("getPrivateLNData", filein);
            Console_getPrivateLNData.ServiceFSS.FileOperationsLnClient client = new Console_getPrivateLNData.ServiceFSS.FileOperationsLnClient();
            SimpleEndpointBehavior XMLbehavior = new SimpleEndpointBehavior(preparedMessage, fileout);
            client.Endpoint.EndpointBehaviors.Add(XMLbehavior);
            // ServicePointManager is process-wide, so this setting also applies to every later
            // connection in the process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;
            try
            {
                client.getPrivateLNData(regnum, lnCode, snils);
                client.Close();
            }
            catch
            {
                // Abort is used here because Close on a faulted channel can throw itself; the bare
                // throw keeps the original stack trace.
                client.Abort();
                throw;
            }
        }
        /// <summary>
        /// name_Service becomes the message's Action. The body is read from the open file stream
        /// when the message is consumed.
        /// </summary>
        private static Message GetNewMessage(string name_Service, string file)
        {

            FileStream fs = new FileStream(file, FileMode.Open);
            XmlDictionaryReader xr = XmlDictionaryReader.CreateTextReader(fs, new XmlDictionaryReaderQuotas());
            return Message.CreateMessage(MessageVersion.Soap11, name_Service, xr);
        }

       public static void call_ServiceFSS_prParseReestrFile(string filein, string fileout, string regnum)
       {
           Message preparedMessage = GetNewMessage("prParseReestrFile", filein);
           Console_getPrivateLNData.ServiceFSS.FileOperationsLnClient client = new Console_getPrivateLNData.ServiceFSS.FileOperationsLnClient();
           SimpleEndpointBehavior XMLbehavior = new SimpleEndpointBehavior(preparedMessage, fileout);
           client.Endpoint.EndpointBehaviors.Add(XMLbehavior);
           System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;
           prParseReestrFileType request = new prParseReestrFileType();
           request.regNum = regnum;
           // Only regNum is set on the request; pXmlFile is left null.
           request.pXmlFile = null;
           try
           {
               client.prParseReestrFile(request);
               client.Close();
           }
           catch
           {
               client.Abort();
               throw;
           }
       }
    }
}
