/*
 * Signs, encrypts and decrypts the Fund's XML messages, each step reading one file and writing
 * another. A request goes through SignXmlFile, which fills the Security header template in place,
 * then EncryptXmlElement, which wraps the whole signed document for the recipient. An answer comes
 * back through DecryptXml with the receiver's private key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ExportLib
{
    /// <summary>
    /// XML Signature and XML Encryption of the Fund's messages. Its id lookup also finds the
    /// namespaced wsu:Id that the request's Body carries.
    /// </summary>
    public class FSSSignedXml : SignedXml
    {
        public const string WSSE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        public FSSSignedXml(XmlDocument document) : base(document) { }

        /// <summary>
        /// SignedXml's own lookup matches only an unprefixed Id, ID or id attribute. The fallback
        /// matches any attribute whose local name is Id, such as wsu:Id, so reference
        /// #REGNO_1234567890 still resolves the element whose namespaced Id is REGNO_1234567890.
        /// </summary>
        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            return base.GetIdElement(document, idValue)
                ?? (XmlElement)document.SelectSingleNode("//*[@*[local-name()='Id']='" + idValue + "']");
        }

        public static XmlDocument Load(string file)
        {
            // Whitespace is kept because the signature digests the exact text, and dropping it on
            // reload would change the canonical form and break verification.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(file);
            return doc;
        }

        /// <summary>Signs the Body (#REGNO_regNum) into the request's Security header template.</summary>
        public static void SignXmlFile(string fileIn, string fileOut, X509Certificate2 cert, string regNum)
        {
            XmlDocument doc = Load(fileIn);
            // The input must already hold a wsse BinarySecurityToken and a ds:Signature template.
            // The token receives the signer's certificate, which verifiers read back to check the
            // signature.
            doc.GetElementsByTagName("BinarySecurityToken", WSSE)[0].InnerText = Convert.ToBase64String(cert.RawData);
            FSSSignedXml signed = new FSSSignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
            // Exclusive canonicalization renders only the namespaces an element actually uses, so
            // SignedInfo keeps its value after being moved under the template's ancestors.
            signed.SignedInfo.CanonicalizationMethod = XmlDsigExcC14NTransformUrl;
            Reference reference = new Reference("#REGNO_" + regNum);
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signed.AddReference(reference);
            signed.ComputeSignature();
            XmlElement signature = signed.GetXml();
            XmlNode template = doc.GetElementsByTagName("Signature", XmlDsigNamespaceUrl)[0];
            // Prepending SignatureValue and then SignedInfo leaves them in the order SignedInfo,
            // SignatureValue, ahead of whatever the template already holds.
            template.PrependChild(doc.ImportNode(signature["SignatureValue"], true));
            template.PrependChild(doc.ImportNode(signature["SignedInfo"], true));
            doc.Save(fileOut);
        }

        /// <summary>Encrypts the document for certRecipient, with certSender in KeyInfo for the answer.</summary>
        public static void EncryptXmlElement(string fileIn, string fileOut, X509Certificate2 certRecipient, X509Certificate2 certSender)
        {
            XmlDocument doc = Load(fileIn);
            // Aes.Create() defaults to a 256-bit key, which matches the AES-256 method declared
            // for the data.
            using (Aes aes = Aes.Create())
            {
                // The AES key is wrapped with RSA-OAEP under the recipient's public key, so only
                // the recipient's private key can unwrap it.
                EncryptedKey key = new EncryptedKey
                {
                    CipherData = new CipherData(EncryptedXml.EncryptKey(aes.Key, certRecipient.GetRSAPublicKey(), true)),
                    EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSAOAEPUrl)
                };
                key.KeyInfo.AddClause(new KeyInfoX509Data(certRecipient));
                EncryptedData data = new EncryptedData
                {
                    Type = EncryptedXml.XmlEncElementUrl,
                    EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url),
                    CipherData = new CipherData(new EncryptedXml().EncryptData(doc.DocumentElement, aes, false))
                };
                data.KeyInfo.AddClause(new KeyInfoEncryptedKey(key));
                // The sender's certificate travels in KeyInfo so that the receiver can encrypt its
                // answer back to it.
                data.KeyInfo.AddClause(new KeyInfoX509Data(certSender));
                XmlDocument result = new XmlDocument();
                result.AppendChild(result.ImportNode(data.GetXml(), true));
                result.Save(fileOut);
            }
        }

        /// <summary>Decrypts the file's EncryptedData with cert's private key and writes the decrypted document.</summary>
        public static void DecryptXml(string fileIn, string fileOut, X509Certificate2 cert)
        {
            XmlNode node = Load(fileIn).GetElementsByTagName("EncryptedData", EncryptedXml.XmlEncNamespaceUrl)[0];
            if (node == null)
            {
                throw new CryptographicException("В файле нет зашифрованных данных (EncryptedData).");
            }
            EncryptedData data = new EncryptedData();
            data.LoadXml((XmlElement)node);
            EncryptedKey key = data.KeyInfo.OfType<KeyInfoEncryptedKey>().First().EncryptedKey;
            using (Aes aes = Aes.Create())
            {
                // Unwrapping with a private key that does not belong to the recipient's
                // certificate throws CryptographicException.
                aes.Key = EncryptedXml.DecryptKey(key.CipherData.CipherValue, cert.GetRSAPrivateKey(), true);
                // DecryptData yields the bytes of the encrypted element, and they are written as
                // they are, with no XML declaration added.
                File.WriteAllBytes(fileOut, new EncryptedXml().DecryptData(data, aes));
            }
        }
    }
}
