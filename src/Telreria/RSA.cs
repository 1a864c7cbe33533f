/*
 * Wraps one RSACryptoServiceProvider, either newly created or loaded from XML key strings, and
 * uses it for chunked OAEP encryption and decryption of text and for signing. Setting PublicKey
 * keeps only the public parameters even when private XML is given, and blank XML unloads the key.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    /// <summary>
    /// RSA keys as .NET XML key strings. EncryptS/DecryptS use RSA-OAEP (SHA-1) in blocks of
    /// (key bytes - 42) of UTF-8 text, the cipher blocks joined and sent as base64.
    /// CreateSignature is the base64 SHA-256 PKCS#1 v1.5 signature of the UTF-8 text.
    /// </summary>
    public class RSA
    {
        private RSACryptoServiceProvider rsa = null;

        public void CreateKey(int bits)
        {
            rsa = new RSACryptoServiceProvider(bits);
        }

        public string PrivateKey
        {
            // This is empty when no key is loaded or when only a public one is.
            get { return (rsa == null || rsa.PublicOnly) ? "" : rsa.ToXmlString(true); }
            set { rsa = Load(value, true); }
        }

        public string PublicKey
        {
            get { return rsa == null ? "" : rsa.ToXmlString(false); }
            set { rsa = Load(value, false); }
        }

        private static RSACryptoServiceProvider Load(string xml, bool includePrivate)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;
            var loaded = new RSACryptoServiceProvider();
            loaded.FromXmlString(xml.Trim());
            if (includePrivate)
                return loaded;
            var publicOnly = new RSACryptoServiceProvider();
            publicOnly.ImportParameters(loaded.ExportParameters(false));
            return publicOnly;
        }

        public string EncryptS(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            // OAEP with SHA-1 takes 42 bytes of padding, so a 2048-bit key encrypts 256 - 42 = 214
            // bytes per block and outputs 256 bytes for each. A 500-byte text becomes three
            // blocks, 768 bytes before base64.
            int block = rsa.KeySize / 8 - 42;
            var result = new List<byte>();
            // The i == 0 test runs the loop once for empty text, giving one encrypted empty block
            // rather than an empty string.
            for (int i = 0; i == 0 || i < data.Length; i += block)
            {
                byte[] part = new byte[Math.Min(block, data.Length - i)];
                Array.Copy(data, i, part, 0, part.Length);
                result.AddRange(rsa.Encrypt(part, true));
            }
            return Convert.ToBase64String(result.ToArray());
        }

        public string DecryptS(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            // Cipher blocks are the full key size, so the data is cut into exact key-length
            // pieces.
            int block = rsa.KeySize / 8;
            var result = new List<byte>();
            for (int i = 0; i < data.Length; i += block)
            {
                byte[] part = new byte[block];
                Array.Copy(data, i, part, 0, block);
                result.AddRange(rsa.Decrypt(part, true));
            }
            return Encoding.UTF8.GetString(result.ToArray());
        }

        public string CreateSignature(string text)
        {
            byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Convert.ToBase64String(signature);
        }
    }
}
