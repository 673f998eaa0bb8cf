// Stand-in for the Fund's (FSS) ELN web service, which can't be reached from here.
// FssService <port> <Fund certificate serial>: answers getPrivateLNData and prParseReestrFile from eln.xml.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ExportLib;

namespace FssService
{
    class Program
    {
        static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace ELN = "http://ru/ibs/fss/ln/ws/FileOperationsLn.wsdl";
        static XElement data;

        static int Main(string[] args)
        {
            Crypto_Certif fund = Crypto_Certif.getCrypto_CertifFSS(args[1]);
            if (fund.x509 == null)
            {
                Console.WriteLine(fund.Mess);
                return 1;
            }
            data = XElement.Load(Path.Combine(AppContext.BaseDirectory, "eln.xml"));
            string work = Directory.CreateTempSubdirectory("FssService").FullName;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XElement body;
                try
                {
                    body = Answer(context.Request.InputStream, fund.x509, work);
                }
                catch (Exception e)
                {
                    body = new XElement(S + "Fault", new XElement("faultcode", "S:Client"), new XElement("faultstring", e.Message));
                    context.Response.StatusCode = 500;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(Envelope(body).ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        static XElement Envelope(XElement body)
        {
            return new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "S", S), new XElement(S + "Body", body));
        }

        static XElement Answer(Stream input, X509Certificate2 fund, string work)
        {
            string request = work + "/request.xml", signed = work + "/signed.xml", answer = work + "/answer.xml", encrypted = work + "/encrypted.xml";
            using (FileStream f = File.Create(request))
            {
                input.CopyTo(f);
            }
            try
            {
                FSSSignedXml.DecryptXml(request, signed, fund);
            }
            catch (Exception e)
            {
                throw new Exception("Запрос не расшифрован. " + e.Message);
            }
            XmlDocument doc = FSSSignedXml.Load(signed);
            FSSSignedXml signature = new FSSSignedXml(doc);
            signature.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            string token = doc.GetElementsByTagName("BinarySecurityToken", FSSSignedXml.WSSE)[0].InnerText;
            if (!signature.CheckSignature(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(token)), true))
            {
                throw new Exception("Подпись запроса не верна.");
            }

            XElement operation = XDocument.Parse(doc.OuterXml).Descendants(S + "Body").Elements().First();
            XElement result;
            if (operation.Name.LocalName == "getPrivateLNData")
            {
                XElement row = Find(operation);
                result = new XElement(ELN + "getPrivateLNDataResponse", new XElement(ELN + "FileOperationsLnUserGetPrivateLNDataOut",
                    new XElement(ELN + "STATUS", row == null ? 0 : 1),
                    row == null ? new XElement(ELN + "MESS", "ЭЛН не найден") : new XElement(ELN + "DATA", new XElement(ELN + "OUT_ROWSET", row))));
            }
            else if (operation.Name.LocalName == "prParseReestrFile")
            {
                result = new XElement(ELN + "prParseReestrFileResponse", operation.Descendants().Where(e => e.Name.LocalName == "ROW").Select(r =>
                    new XElement(ELN + "ROW", new XElement(ELN + "LN_CODE", Value(r, "LN_CODE")), Find(r) == null
                        ? new object[] { new XElement(ELN + "STATUS", 0), new XElement(ELN + "MESS", "ЭЛН не найден") }
                        : new XElement(ELN + "STATUS", 1))));
            }
            else
            {
                throw new Exception("Неизвестная операция " + operation.Name.LocalName);
            }
            Envelope(result).Save(answer);

            EncryptedData encryptedRequest = new EncryptedData();
            encryptedRequest.LoadXml((XmlElement)FSSSignedXml.Load(request).GetElementsByTagName("EncryptedData", EncryptedXml.XmlEncNamespaceUrl)[0]);
            X509Certificate2 sender = (X509Certificate2)encryptedRequest.KeyInfo.OfType<KeyInfoX509Data>().First().Certificates[0];
            FSSSignedXml.EncryptXmlElement(answer, encrypted, sender, fund);
            return XElement.Load(encrypted);
        }

        // The ELN row of the request's lnCode and snils, or of a registry ROW's.
        static XElement Find(XElement request)
        {
            string lnCode = Value(request, "lnCode") ?? Value(request, "LN_CODE"), snils = Value(request, "snils") ?? Value(request, "SNILS");
            return data.Elements("ROW").FirstOrDefault(r => (string)r.Element("LN_CODE") == lnCode && (string)r.Element("SNILS") == snils);
        }

        static string Value(XElement element, string name)
        {
            return element.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        }
    }
}
