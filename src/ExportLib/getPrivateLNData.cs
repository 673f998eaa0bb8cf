/*
 * Writes a SOAP 1.1 envelope for the getPrivateLNData operation to a text file and reports the
 * outcome as a message string instead of throwing. The header carries a WS-Security block whose
 * actor URI, token wsu:Id and token reference are all built from regNum. The body element's Id is
 * also built from regNum. The BinarySecurityToken is written empty, and the Signature holds only
 * KeyInfo. The result is a complete envelope of the kind CallService.GetNewMessage reads from a
 * file.
 */
using System;
using System.IO;

namespace ExportLib
{
    public class getPrivateLNData
    {
        /// <summary>
        /// regNum, eln and snils are concatenated into the XML as they are, with no escaping, so
        /// they must not contain markup characters such as &lt; or &amp;.
        /// </summary>
        public static string  Createfile(string regNum, string eln , string snils , string filename)  
        {
            string mess;
            try
            {


                // StreamWriter creates the file or overwrites an existing one.
                using (StreamWriter outputFile = new StreamWriter(filename))
                {
                    outputFile.WriteLine(@"<S:Envelope xmlns:S=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:ds=""http://www.w3.org/2000/09/xmldsig#"" xmlns:eln=""http://ru/ibs/fss/ln/ws/FileOperationsLn.wsdl"" xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"" xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">");
                    outputFile.WriteLine(@"<S:Header>");
                    // For example, regNum 1234 gives an actor URI ending in /insurer/1234.
                    outputFile.WriteLine(@"<wsse:Security S:actor=""http://eln.fss.ru/actor/insurer/" + regNum + @""">");
                    // The wsu:Id is the same string as the actor URI, so that the reference below
                    // can point back to this token.
                    outputFile.WriteLine(@"<wsse:BinarySecurityToken EncodingType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"" ValueType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3"" wsu:Id=""http://eln.fss.ru/actor/insurer/" + regNum + @""">");
                    outputFile.WriteLine(@"</wsse:BinarySecurityToken>");
                    outputFile.WriteLine(@"<Signature xmlns=""http://www.w3.org/2000/09/xmldsig#"">");
                    outputFile.WriteLine(@"<KeyInfo>");
                    outputFile.WriteLine(@"<wsse:SecurityTokenReference>");
                    // The URI is the token's wsu:Id with a leading "#". The element's attributes
                    // are split over two lines, which is still well-formed XML.
                    outputFile.WriteLine(@"<wsse:Reference URI=""#http://eln.fss.ru/actor/insurer/" + regNum + @"""");
                    outputFile.WriteLine(@"ValueType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3""/>");
                    outputFile.WriteLine(@"</wsse:SecurityTokenReference>");
                    outputFile.WriteLine(@"</KeyInfo>");
                    outputFile.WriteLine(@"</Signature>");
                    outputFile.WriteLine(@"</wsse:Security>");
                    outputFile.WriteLine("</S:Header>");
                    // With regNum 1234, the body Id becomes REGNO_1234.
                    outputFile.WriteLine(@"<S:Body wsu:Id='REGNO_" + regNum + @"'>");
                    // eln is written into the lnCode element.
                    outputFile.WriteLine(@"<ns1:getPrivateLNData xmlns:ns1=""http://ru/ibs/fss/ln/ws/FileOperationsLn.wsdl"" xmlns:ns2=""http://ru/ibs/fss/ln/ws/FileOperationsLnInternal.wsdl""><ns1:regNum>" + regNum + @"</ns1:regNum><ns1:lnCode>" + eln + @"</ns1:lnCode><ns1:snils>" + snils + @"</ns1:snils></ns1:getPrivateLNData>");
                    outputFile.WriteLine(@"</S:Body>");
                    outputFile.WriteLine(@"</S:Envelope>");
                    outputFile.Flush();
                    outputFile.Close();
                }
                mess = "Первичный файл создан.";
            }
            catch (Exception ex)
            {
                // On failure the file may be partly written or missing; callers can tell the
                // outcome only from the returned text.
                mess = "Ошибка создания первичного файла. " + ex.Message;
            }
            return mess;
        }
    }
}
