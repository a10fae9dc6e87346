/*
 * Keeps a growable byte buffer and builds TLS-style byte structures from it. Instance methods
 * append, copy, slice and compare bytes, write and read numbers most significant byte first, and
 * prefix vectors with their length. Most of them create a new array rather than resize in place.
 * Static helpers build on one another: hashes feed the HMAC functions, HMAC feeds the P_ expansion
 * functions, and those feed PRF and PRF12. Certificate methods parse a certificate, check its
 * validity dates, and encrypt with or verify against its RSA public key, reporting failures as
 * TlsException.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Evneno.Email
{
    class TlsBlob
    {
        /// <summary>
        /// Null stands for empty: Length reports 0 and Append starts a new array.
        /// </summary>
        public byte[] m_pBuffer = null;

        public TlsBlob()
        {
            m_pBuffer = null;    // Initialize explicitly
        }

        /// <summary>
        /// Copies the bytes, so later changes to input do not reach the blob.
        /// </summary>
        public TlsBlob(byte[] input)
        {
            m_pBuffer = new byte[input.Length];
            Array.Copy(input, m_pBuffer, input.Length);
        }

        /// <summary>
        /// Deep copy: the new blob gets its own array with the same bytes.
        /// </summary>
        public TlsBlob(TlsBlob blob)
        {
            m_pBuffer = new byte[blob.m_pBuffer.Length];
            Array.Copy(blob.m_pBuffer, m_pBuffer, m_pBuffer.Length);
        }

        public int Length
        {
            get
            {
                if (m_pBuffer != null)
                {
                    return m_pBuffer.Length;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Checks bounds against Length, so any index on an empty blob throws TlsException rather
        /// than an array exception.
        /// </summary>
        public byte this[int Index]
        {
            get
            {
                if (Index < 0 || Index >= this.Length)
                {
                    throw new TlsException("Invalid index.", TlsExceptionType.memory, TlsExceptionLocation.tlsErrorIndex);
                }
                return m_pBuffer[Index];
            }

            set
            {
                if (Index < 0 || Index >= this.Length)
                {
                    throw new TlsException("Invalid index.", TlsExceptionType.memory, TlsExceptionLocation.tlsErrorIndex);
                }
                m_pBuffer[Index] = value;
            }
        }

        /// <summary>
        /// Replaces the buffer with Len zero bytes and discards the old content. A failure such as
        /// a negative Len is rethrown as TlsException.
        /// </summary>
        public void Alloc(int Len)
        {
            try
            {
                m_pBuffer = new byte[Len];
            }
            catch (Exception e)
            {
                throw new TlsException(e.Message, TlsExceptionType.memory, TlsExceptionLocation.tlsErrorAlloc);
            }
        }

        public void Append(TlsBlob blob)
        {
            Append(blob.m_pBuffer);
        }

        public void Append(byte[] buffer)
        {
            if (buffer == null)
            {
                return;
            }
            Append(buffer, 0, buffer.Length);
        }

        public void Append(byte b)
        {
			Append(new byte[] { b });
        }

        /// <summary>
        /// Keeps only the low byte of the character; 'A' gives 0x41.
        /// </summary>
        public void Append(char c)
        {
            Append((byte)c);
        }

        /// <summary>
        /// Each call allocates an array of the combined length and copies both parts, so building a
        /// blob from many small appends recopies it every time. A null buffer is ignored, and
        /// nIndex and nLen must lie inside buffer.
        /// </summary>
        public void Append(byte[] buffer, int nIndex, int nLen)
        {
            if (buffer == null)
            {
                return;
            }

            if (m_pBuffer == null)
            {
                m_pBuffer = new byte[nLen];
                Array.Copy(buffer, nIndex, m_pBuffer, 0, nLen);
                return;
            }

            byte[] newBuffer = new byte[m_pBuffer.Length + nLen];
            Array.Copy(m_pBuffer, newBuffer, m_pBuffer.Length);
            Array.Copy(buffer, nIndex, newBuffer, m_pBuffer.Length, nLen);
            m_pBuffer = newBuffer;
        }

        /// <summary>
        /// Appends the low nBytes of nNumber, most significant first; Append(1, 3) adds 00 00 01.
        /// </summary>
        public void Append(uint nNumber, int nBytes)
        {
            TlsBlob temp = new TlsBlob();
            temp.Alloc(nBytes);
            temp.InsertNumber(nNumber, 0, nBytes);
            Append(temp);
        }

        /// <summary>
        /// Writes the vector form: the blob's length in nLengthSize big-endian bytes, then its
        /// bytes. Example: a 300-byte blob with nLengthSize 2 gives 01 2C followed by the data.
        /// </summary>
        public void AppendVector(TlsBlob blob, int nLengthSize)
        {
            TlsBlob vector = new TlsBlob();
            vector.Alloc(nLengthSize);
            vector.InsertNumber((uint)blob.Length, 0, nLengthSize);
            Append(vector);
            Append(blob);
        }

        /// <summary>
        /// Copies the content, so the two blobs do not share an array.
        /// </summary>
        public void Set(TlsBlob blob)
        {
            Alloc(blob.Length);
            Copy(blob, 0, 0, blob.Length);
        }

        public void Set(byte[] bytes)
        {
            Alloc(bytes.Length);
            System.Array.Copy(bytes, 0, m_pBuffer, 0, bytes.Length);
        }

        /// <summary>
        /// Does no checks of its own; Array.Copy throws when an offset or count runs past either
        /// buffer.
        /// </summary>
        public void Copy(TlsBlob blob, int nThisOffset, int nThatOffset, int nBytes)
        {
            Array.Copy(blob.m_pBuffer, nThatOffset, m_pBuffer, nThisOffset, nBytes);
        }

        public void Fill(byte value, int nLen)
        {
            Alloc(nLen);
            for (int i = 0; i < nLen; i++)
            {
                m_pBuffer[i] = value;
            }
        }

        /// <summary>
        /// Writes into the existing buffer, whose size must already cover nStart plus nBytes. On
        /// little-endian hosts BitConverter gives the lowest byte first, and writing temp[i] from
        /// the far end reverses the order: Value 0x0102 with nBytes 3 gives 00 01 02. nBytes 8
        /// writes four zero bytes and then the 32-bit value. The sizes handled are 1 to 4 and 8.
        /// </summary>
        public void InsertNumber(uint Value, int nStart, int nBytes)
        {
            if (nBytes == 8)
            {
                m_pBuffer[nStart] = m_pBuffer[nStart + 1] = m_pBuffer[nStart + 2] = m_pBuffer[nStart + 3] = 0;
                nStart += 4;
                nBytes -= 4;
            }
            byte[] temp = BitConverter.GetBytes(Value);
            for (int i = 0; i < nBytes; i++)
            {
                m_pBuffer[nStart + nBytes - i - 1] = temp[i];
            }
        }

        /// <summary>
        /// XORs byte by byte over blob1's length; blob2 must be at least that long or its indexer
        /// throws.
        /// </summary>
        public static TlsBlob operator ^(TlsBlob blob1, TlsBlob blob2)
        {
            TlsBlob blob = new TlsBlob();
            blob.Alloc(blob1.Length);
            for (int i = 0; i < blob1.Length; i++)
            {
                blob[i] = (byte)(blob1[i] ^ blob2[i]);
            }
            return blob;
        }

        /// <summary>
        /// Returns a new blob and leaves both operands unchanged.
        /// </summary>
        public static TlsBlob operator +(TlsBlob blob1, TlsBlob blob2)
        {
            TlsBlob blob = new TlsBlob();
            blob.Append(blob1);
            blob.Append(blob2);
            return blob;
        }

        /// <summary>
        /// Compares content. Equals and GetHashCode below keep object identity, so two blobs with
        /// the same bytes are == but not Equals.
        /// </summary>
        public static bool operator ==(TlsBlob blob1, TlsBlob blob2)
        {
            if (blob1.Length != blob2.Length)
            {
                return false;
            }
            for (int i = 0; i < blob1.Length; i++)
            {
                if (blob1[i] != blob2[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static bool operator !=(TlsBlob blob1, TlsBlob blob2)
        {
            if (blob1.Length != blob2.Length)
            {
                return true;
            }
            for (int i = 0; i < blob1.Length; i++)
            {
                if (blob1[i] != blob2[i])
                {
                    return true;
                }
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        /// <summary>
        /// Reads nLength bytes most significant first; 01 2C gives 300. Four bytes with the top bit
        /// set become negative after the cast to int.
        /// </summary>
        public int ReadNumber(int nOffset, int nLength)
        {
            uint n = 0;

            for (int i = 0; i < nLength; i++)
            {
                n = (n << 8) + (m_pBuffer[nOffset + i]);
            }

            return (int)n;
        }

        public void Reverse()
        {
            for (int i = 0; i < Length / 2; i++)
            {
                byte temp = m_pBuffer[i];
                m_pBuffer[i] = m_pBuffer[Length - i - 1];
                m_pBuffer[Length - i - 1] = temp;
            }
        }

        /// <summary>
        /// Copies nLength bytes from offset nFrom into a new, independent blob.
        /// </summary>
        public TlsBlob SubBlob(int nFrom, int nLength)
        {
            TlsBlob blob = new TlsBlob();
            blob.Alloc(nLength);
            blob.Copy(this, 0, nFrom, nLength);
            return blob;
        }

        /// <summary>
        /// Returns the 20-byte SHA-1 digest produced by TlsSha from the whole buffer.
        /// </summary>
        public static TlsBlob SHA(TlsBlob input)
        {
            byte[] output;
            TlsSha sha = new TlsSha();
            sha.Input(input.m_pBuffer);
            sha.Result(out output);

            TlsBlob blob = new TlsBlob(output);
            return blob;
        }

        public static TlsBlob MD5(TlsBlob input)
        {
            byte[] digest = new byte[16];

            MD5Context md5 = new MD5Context();
            md5.MD5Init();
            md5.MD5Update(input.m_pBuffer, (uint)input.m_pBuffer.Length);
            md5.MD5Final(digest);

            TlsBlob blob = new TlsBlob(digest);
            return blob;
        }

        internal static TlsBlob SHA256(TlsBlob input)
        {
            TlsSha256 sha = new TlsSha256();
            sha.Add(input.m_pBuffer);
            sha.Done();

            TlsBlob blob = new TlsBlob(sha.m_pBuffer);
            return blob;
        }

        /// <summary>
        /// Pads the key to the 64-byte block: a longer key is hashed first and a shorter one is
        /// filled with zeros. The result is then H((key XOR 0x5C bytes) + H((key XOR 0x36 bytes) +
        /// message)), a 20-byte value here.
        /// </summary>
        public static TlsBlob HMAC_SHA(TlsBlob key, TlsBlob message)
        {
            // Shorten the key if necessary.
            TlsBlob shortkey = new TlsBlob(key);
            if (shortkey.Length > 64)
            {
                shortkey = SHA(shortkey);
            }

            // Align the key length.
            if (shortkey.Length < 64)
            {
                TlsBlob align = new TlsBlob();
                align.Fill(0, 64 - shortkey.Length);
                shortkey += align;
            }

            TlsBlob blobPad1 = new TlsBlob();
            blobPad1.Fill(0x5C, 64);
            TlsBlob blobPad2 = new TlsBlob();
            blobPad2.Fill(0x36, 64);

            TlsBlob digest = SHA((shortkey ^ blobPad1) + SHA((shortkey ^ blobPad2) + message));

            return digest;
        }

        /// <summary>
        /// Same construction as HMAC_SHA but over MD5, giving 16 bytes.
        /// </summary>
        public static TlsBlob HMAC_MD5(TlsBlob key, TlsBlob message)
        {
            // Shorten the key if necessary.
            TlsBlob shortkey = new TlsBlob(key);
            if (shortkey.Length > 64)
            {
                shortkey = MD5(shortkey);
            }

            // Align the key length.
            if (shortkey.Length < 64)
            {
                TlsBlob align = new TlsBlob();
                align.Fill(0, 64 - shortkey.Length);
                shortkey += align;
            }

            TlsBlob blobPad1 = new TlsBlob();
            blobPad1.Fill(0x5C, 64);
            TlsBlob blobPad2 = new TlsBlob();
            blobPad2.Fill(0x36, 64);

            TlsBlob digest = MD5((shortkey ^ blobPad1) + MD5((shortkey ^ blobPad2) + message));

            return digest;
        }

        /// <summary>
        /// Same construction over SHA-256; a key longer than 64 bytes is first reduced to 32 bytes,
        /// then padded.
        /// </summary>
        public static TlsBlob HMAC_SHA256(TlsBlob key, TlsBlob message)
        {
            // Shorten the key if necessary.
            TlsBlob shortkey = new TlsBlob(key);
            if (shortkey.Length > 64)
            {
                shortkey = SHA256(shortkey);
            }

            // Align the key length.
            if (shortkey.Length < 64)
            {
                TlsBlob align = new TlsBlob();
                align.Fill(0, 64 - shortkey.Length);
                shortkey += align;
            }

            TlsBlob blobPad1 = new TlsBlob();
            blobPad1.Fill(0x5C, 64);
            TlsBlob blobPad2 = new TlsBlob();
            blobPad2.Fill(0x36, 64);

            TlsBlob digest = SHA256((shortkey ^ blobPad1) + SHA256((shortkey ^ blobPad2) + message));

            return digest;
        }

        /// <summary>
        /// A starts as HMAC(secret, seed). Each round appends HMAC(secret, A + seed) and then sets
        /// A = HMAC(secret, A), and the output is cut to dwDesiredLength. Example: 48 bytes take
        /// three 20-byte rounds (60 bytes), of which the first 48 are kept.
        /// </summary>
        public static TlsBlob P_SHA(TlsBlob secret, TlsBlob seed, int dwDesiredLength)
        {
            TlsBlob result = new TlsBlob();

            TlsBlob A = HMAC_SHA(secret, seed);
            while (result.Length < dwDesiredLength)
            {
                result += HMAC_SHA(secret, A + seed);
                A = HMAC_SHA(secret, A);
            }

            TlsBlob blobRet = new TlsBlob();
            blobRet.Alloc(dwDesiredLength);
            blobRet.Copy(result, 0, 0, dwDesiredLength);
            return blobRet;
        }

        /// <summary>
        /// Same expansion with HMAC_MD5; 48 bytes take exactly three 16-byte rounds.
        /// </summary>
        public static TlsBlob P_MD5(TlsBlob secret, TlsBlob seed, int dwDesiredLength)
        {
            TlsBlob result = new TlsBlob();

            TlsBlob A = HMAC_MD5(secret, seed);
            while (result.Length < dwDesiredLength)
            {
                result += HMAC_MD5(secret, A + seed);
                A = HMAC_MD5(secret, A);
            }

            TlsBlob blobRet = new TlsBlob();
            blobRet.Alloc(dwDesiredLength);
            blobRet.Copy(result, 0, 0, dwDesiredLength);
            return blobRet;
        }

        /// <summary>
        /// Same expansion with HMAC_SHA256; 48 bytes take two 32-byte rounds, trimmed from 64.
        /// </summary>
        public static TlsBlob P_SHA256(TlsBlob secret, TlsBlob seed, int dwDesiredLength)
        {
            TlsBlob result = new TlsBlob();

            TlsBlob A = HMAC_SHA256(secret, seed);
            while (result.Length < dwDesiredLength)
            {
                result += HMAC_SHA256(secret, A + seed);
                A = HMAC_SHA256(secret, A);
            }

            TlsBlob blobRet = new TlsBlob();
            blobRet.Alloc(dwDesiredLength);
            blobRet.Copy(result, 0, 0, dwDesiredLength);
            return blobRet;
        }

        /// <summary>
        /// Splits the secret into halves S1 and S2, which share the middle byte when the length is
        /// odd. It returns P_MD5 over S1 XORed with P_SHA over S2, both on label + seed. Example: a
        /// 48-byte secret gives S1 as bytes 0 to 23 and S2 as bytes 24 to 47; a 5-byte secret gives
        /// bytes 0 to 2 and 2 to 4.
        /// </summary>
        public static TlsBlob PRF(TlsBlob secret, string szLabel, TlsBlob seed, int dwDesiredLength)
        {
            TlsBlob S1 = new TlsBlob();
            TlsBlob S2 = new TlsBlob();

            int nLen = secret.Length / 2 + secret.Length % 2;
            int nOffset = secret.Length / 2;
            S1.Alloc(nLen);
            S2.Alloc(nLen);
            S1.Copy(secret, 0, 0, nLen);
            S2.Copy(secret, 0, nOffset, nLen);

            // The label is taken as UTF-8 bytes with no terminator and goes before the seed.
            TlsBlob label = new TlsBlob(Encoding.UTF8.GetBytes(szLabel));

            return P_MD5(S1, label + seed, dwDesiredLength) ^
                   P_SHA(S2, label + seed, dwDesiredLength);
        }

        /// <summary>
        /// Uses a single P_SHA256 expansion over the whole secret, with no split.
        /// </summary>
        public static TlsBlob PRF12(TlsBlob secret, string szLabel, TlsBlob seed, int dwDesiredLength)
        {
            TlsBlob label = new TlsBlob(Encoding.UTF8.GetBytes(szLabel));
            return P_SHA256(secret, label + seed, dwDesiredLength);
        }

        /// <summary>
        /// Fills 32 random bytes, then replaces the first 4 with the current UTC time in seconds
        /// since 1970, big-endian; the other 28 stay random.
        /// </summary>
        public static TlsBlob Random()
        {
            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            TlsBlob blob = new TlsBlob();
            blob.Alloc(32);
            rng.GetBytes(blob.m_pBuffer);

            TimeSpan span = DateTime.Now.ToUniversalTime() - DateTime.UnixEpoch;
            // Convert.ToUInt32 rounds the fractional seconds to the nearest whole second.
            uint nCurrentTime = Convert.ToUInt32(Math.Abs(span.TotalSeconds));
            blob.InsertNumber(nCurrentTime, 0, 4);

            return blob;
        }

        /// <summary>
        /// All size bytes are random, with no time prefix.
        /// </summary>
        public static TlsBlob Random12(int size)
        {
            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            TlsBlob blob = new TlsBlob();
            blob.Alloc(size);
            rng.GetBytes(blob.m_pBuffer);
            return blob;
        }

        /// <summary>
        /// Parses the certificate bytes and rejects the certificate outside its NotBefore to
        /// NotAfter window. It then encrypts Data with the RSA public key, using PKCS#1 v1.5
        /// padding because the false argument turns OAEP off. Parse and encrypt failures become
        /// TlsException.
        /// </summary>
        public static TlsBlob EncryptWithCert(TlsBlob Cert, TlsBlob Data)
        {
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(Cert.m_pBuffer);
            }
            catch (Exception e)
            {
                throw new TlsException(e.Message, TlsExceptionType.cryptoapi, TlsExceptionLocation.tlsErrorCertContext);
            }

            // Check the certificate date
            DateTime dtNow = DateTime.Now;
            if (cert.NotBefore > dtNow)
            {
                throw new TlsException("The server certificate is not yet valid.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorCertValid1);
            }
            if (cert.NotAfter < dtNow)
            {
                throw new TlsException("The server certificate has expired.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorCertValid2);
            }

            // This is the non-CSP method for doing that
            RSA rsa = (RSA) cert.PublicKey.Key;
            RSAParameters rsaParams = rsa.ExportParameters(false);
            // Only the modulus and exponent are imported, so the encryption runs in this new
            // provider.
            RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider();
            RSAParameters rsaParams1 = new RSAParameters();
            rsaParams1.Exponent = rsaParams.Exponent;
            rsaParams1.Modulus = rsaParams.Modulus;
            rsaKey.ImportParameters(rsaParams1);

            byte[] res = null;
            try
            {
                res = rsaKey.Encrypt(Data.m_pBuffer, false);
            }
            catch (Exception e)
            {
                throw new TlsException(e.Message, TlsExceptionType.cryptoapi, TlsExceptionLocation.tlsErrorEncrypt);
            }

            // Returns the ciphertext as a vector with a 2-byte length; a 256-byte result becomes
            // 01 00 followed by the 256 bytes.
            TlsBlob blob = new TlsBlob(res);
            TlsBlob blobRet = new TlsBlob();
            blobRet.AppendVector(blob, 2);

            return blobRet;
        }

        /// <summary>
        /// Applies the same parse and date checks as EncryptWithCert, then hashes Data with SHA256
        /// or SHA from this class. It checks Signature against that hash under the matching OID and
        /// returns false on a mismatch. Exceptions from VerifyHash pass through unconverted.
        /// </summary>
        public static bool VerifySignature(TlsBlob Cert, TlsBlob Data, TlsBlob Signature, bool bSigSHA256)
        {
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(Cert.m_pBuffer);
            }
            catch (Exception e)
            {
                throw new TlsException(e.Message, TlsExceptionType.cryptoapi, TlsExceptionLocation.tlsErrorCertContext);
            }

            // Check the certificate date
            DateTime dtNow = DateTime.Now;
            if (cert.NotBefore > dtNow)
            {
                throw new TlsException("The server certificate is not yet valid.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorCertValid1);
            }
            if (cert.NotAfter < dtNow)
            {
                throw new TlsException("The server certificate has expired.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorCertValid2);
            }

            TlsBlob hashBlob = bSigSHA256 ? SHA256(Data) : SHA(Data);

            RSA rsa = (RSA)cert.PublicKey.Key;
            RSAParameters rsaParams = rsa.ExportParameters(false);
            RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider();
            RSAParameters rsaParams1 = new RSAParameters();
            rsaParams1.Exponent = rsaParams.Exponent;
            rsaParams1.Modulus = rsaParams.Modulus;
            rsaKey.ImportParameters(rsaParams1);
            return rsaKey.VerifyHash(hashBlob.m_pBuffer, 
                bSigSHA256 ? CryptoConfig.MapNameToOID("SHA256") : CryptoConfig.MapNameToOID("SHA1"), Signature.m_pBuffer);
        }

        /// <summary>
        /// Returns uppercase hex, two digits per byte with no separators: {0x0A, 0xFF} gives
        /// "0AFF". An empty buffer gives empty text.
        /// </summary>
        public override string ToString()
        {
            if (m_pBuffer == null)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < m_pBuffer.Length; ++i)
            {
                sb.Append(String.Format("{0:X02}", m_pBuffer[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Drops spaces and turns each pair of digits, in either letter case, into one byte: "0a
        /// FF" gives 0A FF. The number of digits left after removing spaces needs to be even.
        /// </summary>
        internal void FillHex(string szStr)
        {
            int nLen = szStr.Length;
            TlsBlob tmp = new TlsBlob();
            for (int i = 0; i < nLen; i++)
            {
                if (szStr[i] != ' ')
                {
                    // With two arguments this call resolves to Append(uint, int), which writes the
                    // character code as one byte.
                    tmp.Append(szStr[i], 1);
                }
            }
            m_pBuffer = new byte[tmp.Length / 2];

            for (int i = 0; i < tmp.Length; i += 2)
            {
                byte b1 = tmp.m_pBuffer[i];
                byte b2 = tmp.m_pBuffer[i + 1];

                if (b1 >= 'a' && b1 <= 'f')
                {
                    b1 = (byte)(10 + b1 - 'a');
                }
                else if (b1 >= 'A' && b1 <= 'F')
                {
                    b1 = (byte)(10 + b1 - 'A');
                }
                else
                {
                    // Any character that is not a hex letter is treated as a decimal digit by
                    // subtracting '0'.
                    b1 -= (byte)'0';
                }
                if (b2 >= 'a' && b2 <= 'f')
                {
                    b2 = (byte)(10 + b2 - 'a');
                }
                else if (b2 >= 'A' && b2 <= 'F')
                {
                    b2 = (byte)(10 + b2 - 'A');
                }
                else
                {
                    b2 -= (byte)'0';
                }

                m_pBuffer[i / 2] = (byte)(b1 * 16 + b2);
            }
        }
	}
}
