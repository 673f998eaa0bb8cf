/*
 * Runs one request as a chain of file-to-file steps, driven by command-line arguments. The input
 * XML is passed to FSSSignedXml.SignXmlFile with the insurer certificate, then to
 * EncryptXmlElement with the FSS certificate, then to CallService, and the response goes to
 * DecryptXml, which writes the output file. Each step reads the file the previous step wrote into
 * one working directory. The first failure is logged and ends the run, so later steps never run on
 * a missing file. Every message goes to the log file through put_string_Log.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using ExportLib;
using System.IO;



namespace Console_getPrivateLNData
{
    class Program
    {
        static void Main(string[] args)
        {

            // Argument positions: 0 log file, 1 input, 2 output, 3 registration number, 4 ЭЛН
            // number (pin), 5 СНИЛС (uin), 6 insurer certificate serial, 7 FSS certificate serial.
            string filename_Log; string filename_f1; string filename_f2; string filename_f3; string filename_f4;
            string p_reg_org; string p_cod_dolj; string pin; string uin; string p_req; string p_ans;
            string path_works = "";
            // With no arguments there is no log path yet, so this message goes to the console.
            if (args.Length == 0)
            {
                Console.WriteLine("Не указаны аргументы");
                return;
            }
            // Each try/catch works as a bounds check: a missing argument throws, and the catch
            // reports which one is absent and exits.
            try
            {
                filename_Log = args[0];
            }
            catch
            {
                Console.WriteLine("Не указан файл журнала");
                return;
            }


            try
            {
                filename_f1 = args[1];
            }
            catch
            {
                put_string_Log(filename_Log, "Не указан входной файл");
                return;
            }

            try
            {
                filename_f4 = args[2];
            }
            catch
            {
                put_string_Log(filename_Log, "Не указан выходной файл");
                return;
            }

            // Derives the working directory from the output path: "C:\out\res.xml" gives i = 6 and
            // "C:\out". With no backslash, or one only at index 0, the executable's directory is
            // used instead.
            int i = filename_f4.LastIndexOf('\\');
            if (i > 0)
            {
                path_works = filename_f4.Remove(i);
            }
            else
            {
                path_works = System.IO.Path.GetDirectoryName(System.Environment.GetCommandLineArgs()[0]);              
            }


            try
            {
                p_reg_org = args[3];
            }
            catch
            {
                put_string_Log(filename_Log, "Не указан регистрационный номер предприятия");
                return;
            }

            try
            {
                pin = args[4];
            }
            catch
            {
                put_string_Log(filename_Log, "Не указан номер ЭЛН");
                return;
            }

            try
            {
                uin = args[5];
            }
            catch
            {
                put_string_Log(filename_Log, "Не указан СНИЛС");
                return;
            }

            try
            {
                p_req = args[6];
            }
            catch
            {
                put_string_Log(filename_Log, "Не указан серийный номер сертификата страхователя");
                return;
            }

            try
            {
                p_ans = args[7];
            }
            catch
            {
                put_string_Log(filename_Log, "Не указан серийный номер сертификата ФСС");
                return;
            }

            // A blank line separates runs in the shared log file, and the next line names the pin
            // and uin being processed.
            put_string_Log(filename_Log, "");


            put_string_Log(filename_Log, ("getPrivateLNData " + pin + " " + uin ));


            X509Certificate2 certSignature_Req = null;
            X509Certificate2 certSignature_Ans = null;

            // A null x509 means the lookup failed, and Mess carries the reason. On success Mess is
            // still logged.
            Crypto_Certif certLookup = Crypto_Certif.getCrypto_CertifClient(p_req);
            if (certLookup.x509 == null)
            {
                put_string_Log(filename_Log, "Ошибка. " + certLookup.Mess);
                return;
            }
            put_string_Log(filename_Log, certLookup.Mess);
            certSignature_Req = certLookup.x509;

            // Intermediate files are named after the pin, so pin "123" gives "123_f2.xml" in the
            // working directory. These files are left in place after the run.
            filename_f2 = System.IO.Path.Combine(path_works, pin + "_f2.xml");

            try
            {
                FSSSignedXml.SignXmlFile(filename_f1, filename_f2, certSignature_Req, p_reg_org);
                put_string_Log(filename_Log, "Файл подписан");
            }
            catch (Exception e)
            {
                put_string_Log(filename_Log, "Ошибка подписи файла. " + e.Message);
                return;
            }


            // The FSS certificate is looked up only after the signed file exists, so a bad FSS
            // serial still leaves that signed file behind.
            certLookup = Crypto_Certif.getCrypto_CertifFSS(p_ans);
            if (certLookup.x509 == null)
            {
                put_string_Log(filename_Log, "Ошибка. " + certLookup.Mess);
                return;
            }
            put_string_Log(filename_Log, certLookup.Mess);
            certSignature_Ans = certLookup.x509;

            filename_f3 = System.IO.Path.Combine(path_works, pin + "_f3.xml");

            try
            {
                // Both certificates are passed here: the FSS one first and the insurer one second.
                FSSSignedXml.EncryptXmlElement(filename_f2, filename_f3, certSignature_Ans, certSignature_Req);
                put_string_Log(filename_Log, "Файл зашифрован");
            }
            catch (Exception e)
            {
                put_string_Log(filename_Log, "Ошибка шифрования файла. " + e.Message);
                return;
            }

            // The raw service response gets its own pin-named file, separate from the output path
            // given in argument 2.
            string filename_Ans = System.IO.Path.Combine(path_works, pin + "_f4.xml");
            try
            {
                CallService.call_ServiceFSS_getPrivateLNData(filename_f3, filename_Ans, p_reg_org, pin, uin);
                put_string_Log(filename_Log, "Сервис вызван, ответ получен.");
            }
            catch (Exception e)
            {
                put_string_Log(filename_Log, "Ошибка вызова сервиса. " + e.Message);
                return;
            }

            try
            {
                // The response is decrypted with the insurer certificate, not the FSS one, and the
                // result goes to the caller's output file.
                FSSSignedXml.DecryptXml(filename_Ans, filename_f4, certSignature_Req);
                put_string_Log(filename_Log, "Ответ расшифрован");
            }
            catch (Exception e)
            {
                put_string_Log(filename_Log, "Ошибка расшифровки. " + e.Message);
                return;
            }

            // The closing blank line is written only when every step succeeds.
            put_string_Log(filename_Log, "");
        }
        /// <summary>
        /// Opens the file in append mode, which creates it if it is absent, and closes it after
        /// each call. Empty text writes a bare line, and any other text is prefixed with the short
        /// date and time of the current culture.
        /// </summary>
        static void put_string_Log(string filename, string text)
        {
            DateTime dt = System.DateTime.Now;
            using (StreamWriter w = new StreamWriter(filename, true))
            {
                if (text == "")
                {
                    w.WriteLine("");
                }
                else
                {
                    w.WriteLine(dt.ToShortDateString() + " " + dt.ToShortTimeString() + " " + text);
                }
                w.Flush();
                w.Close();
            }
        }
    }
}
