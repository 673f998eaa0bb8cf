using System.ServiceModel;
using System.ServiceModel.Channels;
using Console_getPrivateLNData.ServiceFSS;
using System.ServiceModel.Description;
using System.Xml;
using System.IO;

namespace ExportLib {
    public class CallService
    {
        public static void call_ServiceFSS_getPrivateLNData(string filein, string fileout, string regnum, string lnCode, string snils)
        {
            Message preparedMessage = GetNewMessage("getPrivateLNData", filein);
            Console_getPrivateLNData.ServiceFSS.FileOperationsLnClient client = new Console_getPrivateLNData.ServiceFSS.FileOperationsLnClient();
            SimpleEndpointBehavior XMLbehavior = new SimpleEndpointBehavior(preparedMessage, fileout);
            client.Endpoint.EndpointBehaviors.Add(XMLbehavior);
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;
            try
            {
                var result = client.getPrivateLNData(regnum, lnCode, snils);
                client.Close();
            }
            catch
            {
                client.Abort();
                throw;
            }
        }
        private static Message GetNewMessage(string name_Service, string file)
        {

            FileStream fs = new FileStream(file, FileMode.Open);
            XmlDictionaryReader xr = XmlDictionaryReader.CreateTextReader(fs, new XmlDictionaryReaderQuotas());
            MessageVersion mv = MessageVersion.Soap11;
            return Message.CreateMessage(mv, name_Service, xr);
        }

       public static void call_ServiceFSS_prParseReestrFile(string file1, string file2, string regnum)
       {
           Message preparedMessage = GetNewMessage("prParseReestrFile", file1);
           Console_getPrivateLNData.ServiceFSS.FileOperationsLnClient client = new Console_getPrivateLNData.ServiceFSS.FileOperationsLnClient();
           SimpleEndpointBehavior XMLbehavior = new SimpleEndpointBehavior(preparedMessage, file2);
           client.Endpoint.EndpointBehaviors.Add(XMLbehavior);
           System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;
           prParseReestrFileType pas = new prParseReestrFileType();
           pas.regNum = regnum;
           pas.pXmlFile = null;
           try
           {
               var result = client.prParseReestrFile(pas);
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
