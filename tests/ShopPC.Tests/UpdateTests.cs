/*
 * Checks reading of a signed update release. A JSON envelope holds a base64 payload and an RSA
 * SHA-256 signature of it. Policy.ReadRelease verifies the signature with a public key given as
 * XML and then checks the release fields. VerifyFile compares a downloaded installer with the
 * release's size and hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Elreza.ShopPC.Tests
{
    public class UpdateTests
    {
        private static readonly RSACryptoServiceProvider Signer = new RSACryptoServiceProvider(2048);
        private static readonly string Digest = new string('a', 64);
        private const string Url = "https://shop.example/downloads/shop-pc/1.0.16/elreza-shop-setup.exe";

        private static string Envelope(string payload, RSACryptoServiceProvider key)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            // The signature is over the exact UTF-8 payload bytes, which the envelope carries
            // base64-encoded.
            return Policy.Json.Serialize(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(key.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))) });
        }

        private static string Payload(string version, string url, string digest, object size)
        {
            return Policy.Json.Serialize(new { version, url, sha256 = digest, size });
        }

        private static string Refusal(string envelope)
        {
            // Each refusal's message names the rule that failed, and the assertions below compare
            // it.
            return Assert.Throws<InvalidDataException>(() => Policy.ReadRelease(envelope, Signer.ToXmlString(false))).Message;
        }

        [Fact]
        public void SignedReleaseIsReadOnlyWhenEveryRuleHolds()
        {
            Release release = Policy.ReadRelease(Envelope(Payload("1.0.16", Url, Digest, 10000), Signer), Signer.ToXmlString(false));
            // The size comes back as a long.
            Assert.Equal(new object[] { "1.0.16", Url, Digest, 10000L }, new object[] { release.Version, release.Url, release.Sha256, release.Size });

            using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
                Assert.Equal("Update signature", Refusal(Envelope(Payload("1.0.16", Url, Digest, 10000), other)));
            Assert.Equal("Update version", Refusal(Envelope(Payload("1.0", Url, Digest, 10000), Signer)));
            // A URL naming a different version from the payload's is refused as an origin failure.
            Assert.Equal("Update origin", Refusal(Envelope(Payload("1.0.16", Url.Replace("1.0.16", "1.0.17"), Digest, 10000), Signer)));
            // The digest must be lower-case hex; the same value upper-cased is refused.
            Assert.Equal("Update digest", Refusal(Envelope(Payload("1.0.16", Url, Digest.ToUpperInvariant(), 10000), Signer)));
            // 9999 is refused where 10000 passed, and so is one byte over Policy.MaximumInstaller.
            Assert.Equal("Update size", Refusal(Envelope(Payload("1.0.16", Url, Digest, 9999), Signer)));
            Assert.Equal("Update size", Refusal(Envelope(Payload("1.0.16", Url, Digest, Policy.MaximumInstaller + 1), Signer)));
        }

        [Fact]
        public void InstallerMustHaveTheReleasedLengthAndHash()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[10000]);
            string digest;
            // Lower-case hex SHA-256 of 10000 zero bytes, the file's exact content.
            using (SHA256 hash = SHA256.Create()) digest = BitConverter.ToString(hash.ComputeHash(new byte[10000])).Replace("-", string.Empty).ToLowerInvariant();
            Assert.True(Policy.VerifyFile(file, new Release { Sha256 = digest, Size = 10000 }));
            // A one-byte size difference, another hash or a missing file each gives false rather
            // than an exception.
            Assert.False(Policy.VerifyFile(file, new Release { Sha256 = digest, Size = 10001 }));
            Assert.False(Policy.VerifyFile(file, new Release { Sha256 = Digest, Size = 10000 }));
            Assert.False(Policy.VerifyFile(file + ".missing", new Release { Sha256 = digest, Size = 10000 }));
        }
    }
}
