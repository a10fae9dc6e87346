/*
 * Runs .NET's incremental MD5 behind Init/Update/Final calls. MD5Init must come first, because the
 * hash object starts null. MD5Final resets the hash, so it can be reused without another MD5Init.
 */
using System;
using System.Security.Cryptography;

namespace Evneno.Email
{
    /// <summary>
    /// MD5 in the Init/Update/Final form; hands on to System.Security.Cryptography.
    /// </summary>
    class MD5Context
    {
        IncrementalHash m_objHash = null;

        public void MD5Init()
        {
            m_objHash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        }

        public void MD5Update(byte[] input, uint inputLen)
        {
            m_objHash.AppendData(input, 0, (int)inputLen);
        }

        public void MD5Final(byte[] digest)
        {
            m_objHash.GetHashAndReset().CopyTo(digest, 0);
        }
    }
}
