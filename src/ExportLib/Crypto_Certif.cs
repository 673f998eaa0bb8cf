/*
 * Finds an X509 certificate by serial number in the current user's personal ("My") store and
 * returns it paired with a status text. The two factory methods run the same lookup and differ
 * only in their messages. They never throw. A missing store, a failed search or no match all yield
 * a null x509, and errors get a message prefixed "Ошибка. ". Callers must therefore check x509 for
 * null rather than rely on exceptions.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Sharpei.Xml;
using CryptoPro.Sharpei;

namespace ExportLib
{
    public  class Crypto_Certif
    {
        public string Mess { get; set; }
        public X509Certificate2 x509 { get; set; }

        /// <summary>
        /// Private, so instances come only from the two factory methods.
        /// </summary>
        private Crypto_Certif(X509Certificate2 x5, string mess)
        {
            this.x509 = x5;
            this.Mess = mess;
        }
        public static Crypto_Certif getCrypto_CertifClient(string ser_numberCerClient)
        {
            Crypto_Certif cr = null;
            #region Найти сертификат страхователя  в хранилище
            try
            {
                using X509Store store = new X509Store("My", StoreLocation.CurrentUser);
                // OpenExistingOnly makes Open throw if the store is absent; that exception becomes
                // an error result below.
                store.Open(OpenFlags.OpenExistingOnly);
                // validOnly false means expired or untrusted certificates still match. The serial
                // number is compared as a hexadecimal string.
                X509Certificate2Collection certs = store.Certificates.Find(
                    X509FindType.FindBySerialNumber, ser_numberCerClient, false);
                if (certs.Count == 0)
                {
                    cr = new Crypto_Certif(null, "Сертификат страхователя не найден");
                    return cr;
                }
                // If several certificates share the serial number, the first one found is
                // returned.
                cr = new Crypto_Certif(certs[0], "Сертификат страхователя найден");
                return cr;
            }
            catch (Exception ex)
            {
                cr = new Crypto_Certif(null, "Ошибка. " + ex.Message);
                return cr;
            }
            #endregion

        }
        /// <summary>
        /// This is the same lookup as getCrypto_CertifClient; only the result messages differ.
        /// </summary>
        public static Crypto_Certif getCrypto_CertifFSS(string ser_numberCerFSS)
        {
            Crypto_Certif cr = null;
            #region Найти сертификат ФСС  в хранилище
            try
            {
                using X509Store store = new X509Store("My", StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certs = store.Certificates.Find(
                    X509FindType.FindBySerialNumber, ser_numberCerFSS, false);
                if (certs.Count == 0)
                {
                    cr = new Crypto_Certif(null, "Сертификат ФСС не найден");
                    return cr;
                }
                cr = new Crypto_Certif(certs[0], "Сертификат ФСС найден");
                return cr;
            }
            catch (Exception ex)
            {
                cr = new Crypto_Certif(null, "Ошибка. " + ex.Message);
                return cr;
            }
            #endregion

        }


    }
}
