/*
 * Crypto helpers. One makes 1024-bit RSA key pairs in .NET XML form, and two use BouncyCastle to
 * turn them into Base64 PKCS#8 (private) and X.509 SubjectPublicKeyInfo (public) encodings. The
 * other two draw random alphanumeric strings and compute salted MD5 strings. The conversions take
 * the XML that RSAGenerateKeysDotNet produces and go through XmlToParameters.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace ZHWYKJ.Tool
{
    /// <summary>
    /// Holds the two XML key strings, private key included in PrivateKey, as made by
    /// RSAGenerateKeysDotNet.
    /// </summary>
    public class RSAKey
    {
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
    }

    public static class SecurityManager
    {
        /// <summary>
        /// 62 symbols. Each random byte is mapped onto one of them by remainder.
        /// </summary>
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// 生成.NET格式(XML)的RSA密钥对
        /// </summary>
        public static RSAKey RSAGenerateKeysDotNet()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                return new RSAKey { PrivateKey = rsa.ToXmlString(true), PublicKey = rsa.ToXmlString(false) };
            }
        }

        /// <summary>
        /// XML私钥转为Base64的PKCS#8私钥
        /// </summary>
        public static string RSAPrivateKeyXmlToPkcs8(string privateKeyXml)
        {
            // XML, then RSAParameters, then a BouncyCastle key pair. The private half becomes a
            // DER PrivateKeyInfo, which is encoded in Base64.
            return Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(DotNetUtilities.GetRsaKeyPair(XmlToParameters(privateKeyXml, true)).Private).GetEncoded());
        }

        /// <summary>
        /// XML公钥转为Java可用的Base64 X.509公钥
        /// </summary>
        public static string RSAPublicKeyDotNet2Java(string publicKeyXml)
        {
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(XmlToParameters(publicKeyXml, false))).GetEncoded());
        }

        /// <summary>
        /// Length 0 gives an empty string. A negative length throws when the array is created.
        /// </summary>
        public static string GenerateString(int length)
        {
            byte[] bytes = new byte[length];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                // For example, byte 200 gives 200 % 62 = 14, which is 'O'.
                sb.Append(Chars[b % Chars.Length]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 加盐MD5：盐在前，其后为MD5(密码+盐)
        /// </summary>
        public static string MD5EncryptSalt(string password, string salt)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The result is the salt followed by 32 lowercase hex digits. With salt "ab" it is
                // 34 characters long, so a checker must split off the salt by its known length.
                return salt + BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(password + salt))).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// When includePrivate is true, ExportParameters throws if the XML holds only a public key.
        /// </summary>
        private static RSAParameters XmlToParameters(string xml, bool includePrivate)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xml);
                return rsa.ExportParameters(includePrivate);
            }
        }
    }
}
