/*
 * Tests ExportLib and the console programs against the FssService process. The fixture creates two
 * self-signed RSA certificates in the user's My store, picks a free loopback port, starts the
 * service and waits for its first output line before any test runs; Dispose kills the service and
 * removes the certificates. Tests build a request with Createfile and then sign, encrypt or
 * decrypt it, or run whole programs through Start, which passes the static Url as FSS_SERVICE_URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace ExportLib.Tests
{
    // The insurer's and the Fund's certificates in the "My" store, and the service stand-in on a free port.
    public class Fixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so both certificates are in the
        /// store before the service is started with Fund's serial. Each certificate is valid from
        /// one day before now to one day after.
        /// </summary>
        public X509Certificate2 Insurer = Add("Insurer"), Fund = Add("FSS");
        public Process Service;

        public Fixture()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Tests.Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            Service = Tests.Start("FssService.dll", Tests.Url.Split(':', '/')[4], Fund.SerialNumber);
            // Blocks until the service prints its first line. After a successful start, that is
            // the Listening line, written once the listener accepts requests.
            Service.StandardOutput.ReadLine();
        }

        static X509Certificate2 Add(string name)
        {
            X509Certificate2 cert = new CertificateRequest("CN=" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using (X509Store store = new X509Store("My", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
            return cert;
        }

        public void Dispose()
        {
            // The service loops forever, so it and its child processes are killed.
            Service.Kill(true);
            using (X509Store store = new X509Store("My", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Insurer);
                store.Remove(Fund);
            }
        }
    }

    public class Tests : IClassFixture<Fixture>
    {
        const string RegNum = "1234567890", LnCode = "910000000001", Snils = "11223344595";
        public static string Url;
        Fixture f;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test writes into its own temporary
        /// directory.
        /// </summary>
        string dir = Directory.CreateTempSubdirectory().FullName;

        public Tests(Fixture fixture)
        {
            f = fixture;
        }

        public static Process Start(string dll, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            args.ToList().ForEach(info.ArgumentList.Add);
            // Url must already be set, which the fixture does before it calls Start.
            info.Environment["FSS_SERVICE_URL"] = Url;
            return Process.Start(info);
        }

        static string Run(string dll, params string[] args)
        {
            Process process = Start(dll, args);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        string Request()
        {
            string request = Path.Combine(dir, "request.xml");
            Assert.Equal("Первичный файл создан.", getPrivateLNData.Createfile(RegNum, LnCode, Snils, request));
            return request;
        }

        string Signed()
        {
            string signed = Path.Combine(dir, "f2.xml");
            FSSSignedXml.SignXmlFile(Request(), signed, f.Insurer, RegNum);
            return signed;
        }

        /// <summary>
        /// Runs the same check as the service. The certificate comes from the BinarySecurityToken,
        /// and verifySignatureOnly true skips chain validation, so the self-signed certificate
        /// passes.
        /// </summary>
        static bool Verifies(XmlDocument doc)
        {
            FSSSignedXml signature = new FSSSignedXml(doc);
            signature.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            string token = doc.GetElementsByTagName("BinarySecurityToken", FSSSignedXml.WSSE)[0].InnerText;
            return signature.CheckSignature(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(token)), true);
        }

        static string[] Values(string file, string name)
        {
            // The namespace "*" matches any namespace, so local names are enough.
            return FSSSignedXml.Load(file).GetElementsByTagName(name, "*").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void CertificateIsFoundBySerialNumber()
        {
            Crypto_Certif found = Crypto_Certif.getCrypto_CertifClient(f.Insurer.SerialNumber);
            Assert.Equal(f.Insurer.Thumbprint, found.x509.Thumbprint);
            Crypto_Certif missing = Crypto_Certif.getCrypto_CertifFSS("0BADF00D");
            Assert.Null(missing.x509);
            Assert.Equal("Сертификат ФСС не найден", missing.Mess);
        }

        [Fact]
        public void CreatefileWritesTheRequestOrSaysWhyNot()
        {
            string request = Request();
            Assert.Equal(new[] { RegNum, LnCode, Snils }, new[] { "regNum", "lnCode", "snils" }.Select(n => Values(request, n)[0]));
            // The "no" directory does not exist, so saving fails, and Createfile returns an error
            // message instead of throwing.
            Assert.StartsWith("Ошибка создания первичного файла.", getPrivateLNData.Createfile(RegNum, LnCode, Snils, Path.Combine(dir, "no", "request.xml")));
        }

        [Fact]
        public void SignedRequestVerifiesUntilItsBodyIsAltered()
        {
            XmlDocument doc = FSSSignedXml.Load(Signed());
            Assert.True(Verifies(doc));
            // Changing snils inside the signed Body changes its digest, so the same signature must
            // no longer verify.
            doc.GetElementsByTagName("snils", "*")[0].InnerText = "00000000000";
            Assert.False(Verifies(doc));
        }

        [Fact]
        public void EncryptedRequestDecryptsOnlyForItsRecipient()
        {
            string signed = Signed(), encrypted = Path.Combine(dir, "f3.xml"), decrypted = Path.Combine(dir, "decrypted.xml");
            FSSSignedXml.EncryptXmlElement(signed, encrypted, f.Fund, f.Insurer);
            Assert.DoesNotContain(Snils, File.ReadAllText(encrypted));
            FSSSignedXml.DecryptXml(encrypted, decrypted, f.Fund);
            // Document elements are compared because DecryptXml writes only the element's bytes,
            // without any XML declaration the signed file may carry.
            Assert.Equal(FSSSignedXml.Load(signed).DocumentElement.OuterXml, FSSSignedXml.Load(decrypted).DocumentElement.OuterXml);
            // The insurer's key cannot unwrap an AES key encrypted for the Fund.
            Assert.ThrowsAny<CryptographicException>(() => FSSSignedXml.DecryptXml(encrypted, decrypted, f.Insurer));
        }

        [Fact]
        public void ProgramFetchesTheElnData()
        {
            string log = Path.Combine(dir, "log.txt"), answer = Path.Combine(dir, "answer.xml");
            Run("Console_getPrivateLNData.dll", log, Request(), answer, RegNum, LnCode, Snils, f.Insurer.SerialNumber, f.Fund.SerialNumber);
            // Blank lines are skipped, and the first two space-separated fields of each log line
            // are dropped before comparing the step messages.
            Assert.Equal(new[] { "getPrivateLNData " + LnCode + " " + Snils, "Сертификат страхователя найден", "Файл подписан", "Сертификат ФСС найден",
                "Файл зашифрован", "Сервис вызван, ответ получен.", "Ответ расшифрован" }, File.ReadAllLines(log).Where(l => l != "").Select(l => l.Split(' ', 3)[2]));
            Assert.Equal(new[] { "1" }, Values(answer, "STATUS"));
            Assert.Equal(new[] { LnCode, Snils, "Иванов" }, new[] { "LN_CODE", "SNILS", "SURNAME" }.Select(n => Values(answer, n)[0]));
        }

        [Fact]
        public void ProgramLogsAFailedStepAndStops()
        {
            string log = Path.Combine(dir, "log.txt"), answer = Path.Combine(dir, "answer.xml");
            Run("Console_getPrivateLNData.dll", log, Request(), answer, RegNum, LnCode);
            Assert.EndsWith("Не указан СНИЛС", Assert.Single(File.ReadAllLines(log)));
            Run("Console_getPrivateLNData.dll", log, Request(), answer, RegNum, LnCode, Snils, f.Insurer.SerialNumber, "0BADF00D");
            Assert.EndsWith("Ошибка. Сертификат ФСС не найден", File.ReadAllLines(log).Last());
            // Encrypted for the wrong certificate, the request is refused with a Fault.
            Run("Console_getPrivateLNData.dll", log, Request(), answer, RegNum, LnCode, Snils, f.Insurer.SerialNumber, f.Insurer.SerialNumber);
            // The service's decryption failure comes back as a Fault, which the program logs. The
            // answer file is then never written.
            Assert.Contains("Ошибка вызова сервиса. Запрос не расшифрован.", File.ReadAllLines(log).Last());
            Assert.False(File.Exists(answer));
        }

        [Fact]
        public void RegistryComesBackWithAStatusForEachRow()
        {
            string answer = Path.Combine(dir, "reestr_answer.xml");
            Run("ExportLibExample.dll", "reestr", Path.Combine(AppContext.BaseDirectory, "reestr.xml"), answer, RegNum, f.Insurer.SerialNumber, f.Fund.SerialNumber);
            // The registry holds two rows, one that eln.xml has and one it lacks, and only the
            // missing row gets a MESS.
            Assert.Equal(new[] { "1", "0" }, Values(answer, "STATUS"));
            Assert.Equal(new[] { "ЭЛН не найден" }, Values(answer, "MESS"));
        }
    }
}
