using System;
using System.Security.Cryptography;

namespace Evneno.Email
{
    /// <summary>
    /// SHA-256; Done() leaves the digest in m_pBuffer. Hands on to System.Security.Cryptography.
    /// </summary>
    class TlsSha256
    {
        IncrementalHash m_objHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public byte[] m_pBuffer = null;

        public void Add(byte[] input)
        {
            m_objHash.AppendData(input);
        }

        public void Done()
        {
            m_pBuffer = m_objHash.GetHashAndReset();
        }
    }
}
