/*
 * Declares the SOAP 1.1 client for the Fund's ELN service. It has a WCF contract serialized with
 * XmlSerializer and a client that takes its address from FSS_SERVICE_URL when constructed and
 * passes each call to its channel unchanged.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Console_getPrivateLNData.ServiceFSS
{
    // The client of the Fund's ELN service (SOAP 1.1), with the operations that CallService calls.
    [ServiceContract(Namespace = "http://ru/ibs/fss/ln/ws/FileOperationsLn.wsdl")]
    [XmlSerializerFormat]
    public interface FileOperationsLn
    {
        /// <summary>
        /// Action becomes the SOAPAction header of the request.
        /// </summary>
        [OperationContract(Action = "getPrivateLNData")]
        object getPrivateLNData(string regNum, string lnCode, string snils);

        [OperationContract(Action = "prParseReestrFile")]
        object prParseReestrFile(prParseReestrFileType request);
    }

    public class prParseReestrFileType
    {
        public string regNum;
        public object pXmlFile;
    }

    public class FileOperationsLnClient : ClientBase<FileOperationsLn>, FileOperationsLn
    {
        // The service's address is the setting FSS_SERVICE_URL.
        public FileOperationsLnClient() : this(Environment.GetEnvironmentVariable("FSS_SERVICE_URL")) { }

        private FileOperationsLnClient(string url) : base(new BasicHttpBinding(url != null && url.StartsWith("https", StringComparison.OrdinalIgnoreCase)
            ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None), new EndpointAddress(url)) { }

        public object getPrivateLNData(string regNum, string lnCode, string snils)
        {
            return Channel.getPrivateLNData(regNum, lnCode, snils);
        }

        public object prParseReestrFile(prParseReestrFileType request)
        {
            return Channel.prParseReestrFile(request);
        }
    }
}
