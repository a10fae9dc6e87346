/*
 * Builds a DKIM-Signature header for an outgoing message while the message bytes stream past.
 * SetParameters chooses which header names may be signed, and SetCert loads the RSA key, picking
 * SHA-256 or falling back to SHA-1 when a test signature fails. After StartListening, each
 * ProcessData call either records a matching header line or, once the blank line after the headers
 * has been seen, feeds the bytes into the running body hash; StopListening closes that hash.
 * GetDkimHeader then signs the recorded headers plus its own header text, and clears the header
 * state for the next message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Evneno.Email
{
    class Dkim
    {
        #region Data

        X509Certificate2 m_pCert = null;
        /// <summary>
        /// Names are matched as case-insensitive prefixes of a header line, and their positions
        /// matter because SetParameters and HandleHeader refer to them by index. The
        /// List-Unsubscribe entries keep a trailing colon, so that a List-Unsubscribe-Post line
        /// does not also match the shorter name.
        /// </summary>
        static string[] m_bstrSupportedHeaders =
        {
            "From" , "To" , "Subject" , "Date" , "Message-ID" , "MIME-Version" , "Content-Transfer-Encoding" , "Content-Type",
            "List-Unsubscribe:", "List-Unsubscribe-Post:", "Feedback-ID"
        };
        /// <summary>
        /// One flag per entry of m_bstrSupportedHeaders at the same index; HandleHeader reads only
        /// the first 11. All flags start false, so no header is recorded until SetParameters has
        /// run.
        /// </summary>
        bool[] m_arrEnabledHeaders = new bool[50];
        bool m_bEnabled = false;
        /// <summary>
        /// Gates AddToHash: StartListening sets it and StopListening clears it, so bytes outside
        /// that window never reach the hash.
        /// </summary>
        bool m_bAddToHash = false;
        /// <summary>
        /// While true, ProcessData sends each buffer to HandleHeader instead of the hash; it turns
        /// false once the blank line after the headers is found.
        /// </summary>
        bool m_bHeaderMode = true;
        /// <summary>
        /// Lets ProcessData detect a separator split across buffers: one buffer ends with CRLF and
        /// the next starts with CRLF.
        /// </summary>
        bool m_bPreviousLineEndsWithCrLf = false;
        string m_bstrDKIM = "";
        /// <summary>
        /// Holds the body hash while streaming; GetDkimHeader reads its digest and then reuses the
        /// same object for the header hash.
        /// </summary>
        HashAlgorithm m_objHash = null;
        RSAPKCS1SignatureFormatter m_objPKCS1Formatter = null;
        /// <summary>
        /// Colon-separated names of the recorded headers, emitted as the h= tag.
        /// </summary>
        string m_bstrHeaders = "";
        /// <summary>
        /// Raw text of the recorded header lines in stream order; GetDkimHeader appends its own
        /// header text before hashing it.
        /// </summary>
        string m_bstrBlockToSign = "";
        bool m_bSha256;
        public string m_bstrDomain;
        public string m_bstrSelector;
        public MailSender m_objMailSender = null;
        #endregion

        public Dkim()
        {
            m_bEnabled = false;
            m_bAddToHash = false;
            m_bHeaderMode = true;
            m_bstrHeaders = "";
            m_bstrBlockToSign = "";
        }

        /// <summary>
        /// Probes the key with a one-byte test signature under SHA-256. If CreateSignature throws,
        /// the formatter and m_objHash switch to SHA-1 and m_bSha256 becomes false, which later
        /// selects a=rsa-sha1. Errors from reading the key or from the SHA-1 probe go to
        /// AuxException.Throw.
        /// </summary>
        public bool SetCert(X509Certificate2 pCert)
        {
            if (pCert == null)
            {
                throw new Exception("Certificate parameter cannot be empty.");
            }
            m_pCert = pCert;
            m_bEnabled = true;

            try
            {
                m_objPKCS1Formatter = new RSAPKCS1SignatureFormatter();
                m_objPKCS1Formatter.SetKey(m_pCert.PrivateKey);
                m_objPKCS1Formatter.SetHashAlgorithm("SHA256");

                m_objHash = new SHA256Managed();
                byte[] testData = new byte[1];

                m_bSha256 = true;
                try
                {
                    // Try SHA256 first (test throwing an exception)
                    m_objPKCS1Formatter.CreateSignature(m_objHash.ComputeHash(testData));
                }
                catch (Exception)
                {
                    // Use SHA-1
                    m_bSha256 = false;

                    m_objPKCS1Formatter.SetHashAlgorithm("SHA");
                    m_objHash = new SHA1Managed();
                    m_objPKCS1Formatter.CreateSignature(m_objHash.ComputeHash(testData));
                }
            }
            catch (Exception e)
            {
                AuxException.Throw(e.Message, MailErrors._ERROR_DKIM_SETCERT, m_objMailSender);
            }
 
            return true;
        }

        /// <summary>
        /// In header mode, buffers should start at a header line, because HandleHeader matches
        /// names only at the start of the buffer. The buffer that ends header mode goes to
        /// HandleHeader but not to the hash; only later buffers reach AddToHash. That buffer either
        /// contains CRLF CRLF or is a lone CRLF after a CRLF-ended buffer.
        /// </summary>
        public void ProcessData(byte[] szBuffer)
        {
            if (szBuffer == null)
            {
                return;
            }
            int nSize = szBuffer.Length;
           
            if (!m_bHeaderMode)
            {
                AddToHash(szBuffer, nSize, false);
                return;
            }

            HandleHeader(szBuffer, nSize);
            
            // Example: "Subject: Hi\r\n\r\n" carries the last header and the blank line, so body
            // hashing starts with the next buffer.
            if (System.Text.Encoding.UTF8.GetString(szBuffer).IndexOf("\r\n\r\n") >= 0)
            {
                m_bHeaderMode = false;
                return;
            }

            // The previous buffer ended with CRLF, so a leading CRLF here completes the empty
            // separator line.
            if (m_bPreviousLineEndsWithCrLf && nSize >= 2 && szBuffer[0] == (byte)'\r' && szBuffer[1] == (byte)'\n')
            {
                m_bHeaderMode = false;
                return;
            }

            if (nSize >= 2 && szBuffer[nSize - 2] == (byte)'\r' && szBuffer[nSize - 1] == (byte)'\n')
            {
                m_bPreviousLineEndsWithCrLf = true;
                return;
            }

            m_bPreviousLineEndsWithCrLf = false;
        }

        /// <summary>
        /// Must come before streaming, or AddToHash ignores every buffer. It leaves m_bstrHeaders
        /// and m_bstrBlockToSign alone; GetDkimHeader clears those.
        /// </summary>
        public void StartListening()
        {
            m_bAddToHash = true;
            m_bHeaderMode = true;
            m_bPreviousLineEndsWithCrLf = false;
            m_bstrDKIM = "";
        }

        /// <summary>
        /// Sends a final CRLF through TransformFinalBlock, which closes the body hash so that
        /// GetDkimHeader can read m_objHash.Hash. Does nothing when no certificate was set.
        /// </summary>
        public void StopListening()
        {
            if (!m_bEnabled)
            {
                return;
            }
            AddToHash(System.Text.Encoding.UTF8.GetBytes("\r\n"), 2, true);
            m_bAddToHash = false;
            m_bPreviousLineEndsWithCrLf = false;
        }

        /// <summary>
        /// Ignores input unless a certificate is set and listening is on, and also ignores null or
        /// empty input. TransformBlock keeps the running state and TransformFinalBlock ends it;
        /// hashing exceptions go to AuxException.Throw.
        /// </summary>
        public void AddToHash(byte[] szBuffer, int nSize, bool bFinal)
        {
            try
            {
                if (!m_bEnabled || !m_bAddToHash)
                {
                    return;
                }

                if (szBuffer == null || nSize == 0)
                {
                    return;
                }

                if (bFinal)
                {
                    m_objHash.TransformFinalBlock(szBuffer, 0, nSize);
                }
                else
                {
                    m_objHash.TransformBlock(szBuffer, 0, nSize, null, 0);
                }
            }
            catch (Exception e)
            {
                AuxException.Throw(e.Message, MailErrors._ERROR_DKIM_ADDTOHASH, m_objMailSender);
            }
        }

        /// <summary>
        /// Re-enables every header, then bits 1, 2, 4, 8 and 16 each remove one. Example: Options 5
        /// (bits 1 and 4) drops Subject and List-Unsubscribe, leaving From, To, Date and the rest
        /// enabled.
        /// </summary>
        public void SetParameters(string Domain, string Selector, int Options)
        {
            m_bstrDomain = Domain;
            m_bstrSelector = Selector;

            for (int i = 0; i < m_arrEnabledHeaders.Length; i++)
            {
                m_arrEnabledHeaders[i] = true;
            }

            if ((Options & 1) != 0)
                m_arrEnabledHeaders[2] = false;  // Subject

            if ((Options & 2) != 0)
                m_arrEnabledHeaders[3] = false; // Date

            // Either include or not List-Unsubscribe and List-Unsubscribe-Post
            m_arrEnabledHeaders[8] = ((Options & 4) == 0); // List-Unsubscribe
            m_arrEnabledHeaders[9] = ((Options & 8) == 0); // List-Unsubscribe-Post

            // Either include or not Feedback-ID
            m_arrEnabledHeaders[10] = ((Options & 16) == 0); // Feedback-ID
        }

        /// <summary>
        /// Compares the start of the buffer text, ignoring case, with each enabled name, and keeps
        /// looping after a match. A matched line adds its name to m_bstrHeaders and its text to
        /// m_bstrBlockToSign. A trailing CRLF CRLF is cut to one CRLF, so the blank separator line
        /// is not signed.
        /// </summary>
        void HandleHeader(byte[] szBuffer, int nSize)
        {
            string szLine = System.Text.Encoding.UTF8.GetString(szBuffer);

            for (int i = 0; i < m_bstrSupportedHeaders.Length; ++i)
            {
                if (!m_arrEnabledHeaders[i])
                {
                    continue;
                }
                if (string.Compare(m_bstrSupportedHeaders[i], 0, szLine, 0, m_bstrSupportedHeaders[i].Length, true) == 0)
                {
                    if (m_bstrHeaders.Length != 0)
                    {
                        m_bstrHeaders += ":";
                    }
                    m_bstrHeaders += m_bstrSupportedHeaders[i];

                    // Do not add ":"
                    if (i == 8 || i == 9)
                    {
                        // The stored name ends in a colon; cut it so that h= lists the bare name,
                        // as in "From:To:List-Unsubscribe".
                        m_bstrHeaders = m_bstrHeaders.Substring(0, m_bstrHeaders.Length - 1);
                    }

                    if (nSize >= 4 && szBuffer[nSize - 4] == (byte)'\r' && szBuffer[nSize - 3] == (byte)'\n' &&
                        szBuffer[nSize - 2] == (byte)'\r' && szBuffer[nSize - 1] == (byte)'\n')
                    {
                        m_bstrBlockToSign += szLine.Substring(0, szLine.Length - 2); // strip '\r', '\n'
                    }
                    else
                    {
                        m_bstrBlockToSign += szLine;
                    }
                }
            }

        }

        /// <summary>
        /// StopListening must have finalized the body hash first, since its digest becomes bh here.
        /// The signature covers the recorded header text followed by this header up to the empty b=
        /// tag, hashed and signed with the algorithm chosen in SetCert.
        /// </summary>
        public string GetDkimHeader()
        {
            string bstrHash = Convert.ToBase64String(m_objHash.Hash);

            string bstrDKIM = string.Format(
                "DKIM-Signature: v=1; a=rsa-sha{0}; c=simple/simple;\r\n\td={1}; s={2};\r\n\th={3};\r\n\tbh={4};\r\n\tb=",
                m_bSha256 ? "256" : "1", m_bstrDomain, m_bstrSelector, m_bstrHeaders, bstrHash);

            // Keeps the unsigned header text; the folded signature is appended to it below.
            m_bstrDKIM = bstrDKIM;

            m_bstrBlockToSign += bstrDKIM;

            string b;
            try
            {
                // This one is needed to start with the proper clean object
                m_objHash.Initialize();

                byte[] bufToSign = m_objHash.ComputeHash(Encoding.UTF8.GetBytes(m_bstrBlockToSign));

                // Sign the block
                byte[] bufSignedBlock = m_objPKCS1Formatter.CreateSignature(bufToSign);

                // Get the signed string (w/o any formatting, i.e. single line)
                b = Convert.ToBase64String(bufSignedBlock);
            }
            catch (Exception e)
            {
                AuxException.Throw(e.Message, MailErrors._ERROR_DKIM_SIGN, m_objMailSender);
                // Yields empty text if control comes back from AuxException.Throw after a hashing
                // or signing failure.
                return "";
            }

            // Unwrap string (remove CRs and LFs), then add CRs and LFs every 64-th character
            StringBuilder sb = new StringBuilder();
            // Example: a 256-byte signature encodes to 344 characters, so breaks follow characters
            // 64, 128, 192, 256 and 320, and the last line holds 24. The i < b.Length - 1 test
            // avoids a break after a final full line.
            int nCount = 0;
            for (int i = 0; i < b.Length; i++)
            {
                if (b[i] == '\r' || b[i] == '\n') continue;

                sb.Append(b[i]);

                // Add CR and LF after each 64 characters
                if ((++nCount) % 64 == 0 && i < b.Length - 1)
                {
                    sb.Append('\r');
                    sb.Append('\n');
                    sb.Append('\t');
                    sb.Append('\t');
                }
            }

            m_bstrDKIM += sb.ToString();

            // Start from beginning
            m_bstrHeaders = "";
            m_bstrBlockToSign = "";

            return m_bstrDKIM;
        }

        /// <summary>
        /// Both IsOn and IsOff are false when no certificate is set, so IsOff is not simply the
        /// negation of IsOn.
        /// </summary>
        public bool IsOn()
        {
            return m_bEnabled && m_bAddToHash;
        }

        public bool IsOff()
        {
            return m_bEnabled && !m_bAddToHash;
        }
    }
}
