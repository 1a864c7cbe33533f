using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DomainService.Tests
{
    public class RsaTests
    {
        [Fact]
        public void PasswordEncryptedWithPublicKeyDecryptsWithPrivateKey()
        {
            var owner = new Telreria.RSA();
            owner.CreateKey(1024);
            // The sender gets only the public key, with a trailing space added, and its PrivateKey
            // stays "".
            var sender = new Telreria.RSA() { PublicKey = owner.PublicKey + " " };
            // 100 + 7 + 21 = 128 characters, including non-ASCII letters; the length is asserted
            // below.
            string password = new string('x', 100) + "Aa1!-éü" + new string('z', 21);

            string encrypted = sender.EncryptS(password);

            Assert.Equal(128, password.Length);
            Assert.Equal("", sender.PrivateKey);
            Assert.Equal(password, owner.DecryptS(encrypted));
        }

        [Fact]
        public void SignatureIsSha256Pkcs1OfTheUtf8Text()
        {
            var signer = new Telreria.RSA();
            signer.CreateKey(2048);
            string text = "2026 - 12 - 18 13:00:00 *** /domain/setup";

            byte[] signature = System.Convert.FromBase64String(signer.CreateSignature(text));

            var verifier = new RSACryptoServiceProvider();
            // PublicKey is in the XML key format that FromXmlString reads.
            verifier.FromXmlString(signer.PublicKey);
            Assert.True(verifier.VerifyData(Encoding.UTF8.GetBytes(text), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // One extra character makes the same signature fail to verify.
            Assert.False(verifier.VerifyData(Encoding.UTF8.GetBytes(text + "x"), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }
}
