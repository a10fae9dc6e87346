/*
 * Checks the TLS building blocks in TlsBlob and RC4State. Some are compared with .NET primitives:
 * HMAC-MD5, HMAC-SHA1, HMAC-SHA256 and SHA-1. Others are compared with fixed expected output: a
 * PRF12 result and an RC4 ciphertext. The TLS 1.0 PRF is checked against its own P_MD5 XOR P_SHA
 * construction. The certificate helpers are tested for RSA encryption, rejection of an expired
 * certificate, and signature checks with SHA-256 and SHA-1.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Evneno.Email.Tests
{
    public class TlsTests
    {
        static TlsBlob Hex(string szHex)
        {
            var blob = new TlsBlob();
            blob.FillHex(szHex);
            return blob;
        }

        static byte[] Bytes(int nLen, int nSeed)
        {
            // Deterministic bytes i*7 + seed, wrapping at 256. For example, Bytes(3, 1) is 1, 8,
            // 15.
            return Enumerable.Range(0, nLen).Select(i => (byte)(i * 7 + nSeed)).ToArray();
        }

        static X509Certificate2 MakeCert(RSA rsa, int nDaysFromNow)
        {
            var req = new CertificateRequest("CN=test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The certificate is valid from nDaysFromNow - 2 to nDaysFromNow days. With 1 it is
            // valid now; with -1 it expired a day ago.
            return req.CreateSelfSigned(DateTimeOffset.Now.AddDays(nDaysFromNow - 2), DateTimeOffset.Now.AddDays(nDaysFromNow));
        }

        [Fact]
        public void KeyDerivationAndMacs()
        {
            TlsBlob prf = TlsBlob.PRF12(Hex("9bbe436ba940f017b17652849a71db35"), "test label", Hex("a0ba9f936cda311827a6f796ffd5198c"), 100);
            Assert.Equal(100, prf.Length);
            // ToString gives uppercase hex, and only the first 16 bytes are compared.
            Assert.StartsWith("E3F229BA727BE17B8D122620557CD453", prf.ToString());

            // Keys over 64 bytes are hashed first; a 120-byte message fills the last block past 55 bytes.
            byte[] key = Bytes(80, 1), message = Bytes(120, 2);
            // The static HashData methods give reference values for the same key and message.
            Assert.Equal(HMACMD5.HashData(key, message), TlsBlob.HMAC_MD5(new TlsBlob(key), new TlsBlob(message)).m_pBuffer);
            Assert.Equal(HMACSHA1.HashData(key, message), TlsBlob.HMAC_SHA(new TlsBlob(key), new TlsBlob(message)).m_pBuffer);
            Assert.Equal(HMACSHA256.HashData(key, message), TlsBlob.HMAC_SHA256(new TlsBlob(key), new TlsBlob(message)).m_pBuffer);
            Assert.Equal(SHA1.HashData(message), TlsBlob.SHA(new TlsBlob(message)).m_pBuffer);

            // TLS 1.0: the two halves of an odd-length secret share its middle byte.
            TlsBlob secret = new TlsBlob(Bytes(47, 3)), seed = new TlsBlob(Bytes(20, 4));
            TlsBlob labelSeed = new TlsBlob(Encoding.UTF8.GetBytes("key expansion")) + seed;
            // With 47 bytes, each half is 24 bytes long (offsets 0 and 23), so byte 23 is in both
            // halves. The two 104-byte outputs are XORed.
            TlsBlob expected = TlsBlob.P_MD5(secret.SubBlob(0, 24), labelSeed, 104) ^ TlsBlob.P_SHA(secret.SubBlob(23, 24), labelSeed, 104);
            Assert.Equal(expected.m_pBuffer, TlsBlob.PRF(secret, "key expansion", seed, 104).m_pBuffer);
        }

        [Fact]
        public void CertificateOperations()
        {
            using RSA rsa = RSA.Create(2048);
            TlsBlob cert = new TlsBlob(MakeCert(rsa, 1).RawData);
            byte[] data = Bytes(48, 5);

            TlsBlob encrypted = TlsBlob.EncryptWithCert(cert, new TlsBlob(data));
            // Two leading bytes hold the length of the rest. With a 2048-bit key the rest is 256
            // bytes, which decrypts with PKCS#1 v1.5 padding.
            Assert.Equal(encrypted.Length - 2, encrypted.ReadNumber(0, 2));
            Assert.Equal(data, rsa.Decrypt(encrypted.SubBlob(2, encrypted.Length - 2).m_pBuffer, RSAEncryptionPadding.Pkcs1));

            TlsBlob expired = new TlsBlob(MakeCert(rsa, -1).RawData);
            var e = Assert.Throws<TlsException>(() => TlsBlob.EncryptWithCert(expired, new TlsBlob(data)));
            // An expired certificate is rejected, and the error location names the check that
            // failed.
            Assert.Equal(TlsExceptionLocation.tlsErrorCertValid2, e.m_nLocation);

            byte[] sig256 = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            byte[] sig1 = rsa.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            TlsBlob changed = new TlsBlob(data);
            // Flipping one bit of the data must make verification fail.
            changed[0] ^= 1;
            // The last argument is true for the SHA-256 signature and false for the SHA-1 one.
            Assert.True(TlsBlob.VerifySignature(cert, new TlsBlob(data), new TlsBlob(sig256), true));
            Assert.False(TlsBlob.VerifySignature(cert, changed, new TlsBlob(sig256), true));
            Assert.True(TlsBlob.VerifySignature(cert, new TlsBlob(data), new TlsBlob(sig1), false));
            Assert.False(TlsBlob.VerifySignature(cert, changed, new TlsBlob(sig1), false));
        }

        [Fact]
        public void Rc4()
        {
            var rc4 = new RC4State();
            rc4.Setup(Encoding.ASCII.GetBytes("Key"));
            byte[] data = Encoding.ASCII.GetBytes("Plaintext");
            rc4.Crypt(data);
            // Crypt works in place, and the result is compared with a fixed expected ciphertext.
            Assert.Equal("BBF316E8D940AF0AD3", new TlsBlob(data).ToString());
        }
    }
}
