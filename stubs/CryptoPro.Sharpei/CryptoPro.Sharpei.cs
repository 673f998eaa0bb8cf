// Stand-in for CryptoPro.Sharpei, the commercial .NET library of CryptoPro CSP (GOST algorithms),
// which no package registry serves. Crypto_Certif.cs names its two namespaces and calls nothing
// in them; FSSSignedXml works with System.Security.Cryptography.Xml and the certificates' own keys.
namespace CryptoPro.Sharpei.Xml { }
