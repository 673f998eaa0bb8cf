// ExportLib's example: writes a request file, or sends a registry to the service at FSS_SERVICE_URL.
using System;
using ExportLib;

namespace ExportLibExample
{
    class Program
    {
        static int Main(string[] args)
        {
            // With exactly five arguments, the four after create go to Createfile in the order the
            // usage line gives, and its returned message is printed.
            if (args.Length == 5 && args[0] == "create")
            {
                Console.WriteLine(getPrivateLNData.Createfile(args[1], args[2], args[3], args[4]));
                return 0;
            }
            if (args.Length != 6 || args[0] != "reestr")
            {
                Console.WriteLine("create <regnum> <eln> <snils> <file> | reestr <request> <answer> <regnum> <insurer serial> <Fund serial>");
                return 1;
            }
            // The messages from both lookups are printed whether or not a certificate was found.
            // The run then stops with 1 if either lookup found none.
            Crypto_Certif insurer = Crypto_Certif.getCrypto_CertifClient(args[4]);
            Crypto_Certif fund = Crypto_Certif.getCrypto_CertifFSS(args[5]);
            Console.WriteLine(insurer.Mess);
            Console.WriteLine(fund.Mess);
            if (insurer.x509 == null || fund.x509 == null)
            {
                return 1;
            }
            // Intermediate files are named after the answer path. For out.xml they are
            // out.xml_f2.xml (signed), out.xml_f3.xml (encrypted) and out.xml_f4.xml (raw reply),
            // and the decrypted answer goes to out.xml itself.
            string signed = args[2] + "_f2.xml", encrypted = args[2] + "_f3.xml", raw = args[2] + "_f4.xml";
            try
            {
                FSSSignedXml.SignXmlFile(args[1], signed, insurer.x509, args[3]);
                Console.WriteLine("Файл подписан");
                FSSSignedXml.EncryptXmlElement(signed, encrypted, fund.x509, insurer.x509);
                Console.WriteLine("Файл зашифрован");
                CallService.call_ServiceFSS_prParseReestrFile(encrypted, raw, args[3]);
                Console.WriteLine("Сервис вызван, ответ получен.");
                FSSSignedXml.DecryptXml(raw, args[2], insurer.x509);
                Console.WriteLine("Ответ расшифрован");
                return 0;
            }
            catch (Exception e)
            {
                // Any failing step ends the run with 1 and the exception's message, and the files
                // of earlier steps remain.
                Console.WriteLine("Ошибка. " + e.Message);
                return 1;
            }
        }
    }
}
