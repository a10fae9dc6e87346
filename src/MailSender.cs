/*
 * Builds a plain-text message from properties, signs it with DKIM when enabled, and delivers it in
 * one SMTP session over a plain TCP connection. Send first composes the header lines and a
 * CRLF-normalized body. When DKIM is on, it feeds those exact bytes to Dkim between StartListening
 * and StopListening and puts the returned signature field first. The session then runs greeting,
 * EHLO (HELO after a 5xx), MAIL FROM, one RCPT per recipient, DATA, the dot-stuffed message and
 * QUIT. Every reply goes through Check, which turns an empty, 4xx or 5xx reply into AuxException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace Evneno.Email
{
    /// <summary>
    /// Sends a plain-text message through an SMTP server, DKIM-signed when asked.
    /// </summary>
    public class MailSender
    {
        internal string m_bstrHost = "";
        public string Host { get { return m_bstrHost; } set { m_bstrHost = value; } }

        internal int m_nPort = 25;
        public int Port { get { return m_nPort; } set { m_nPort = value; } }

        internal string m_bstrFrom = "";
        public string From { get { return m_bstrFrom; } set { m_bstrFrom = value; } }

        internal string m_bstrSubject = "";
        public string Subject { get { return m_bstrSubject; } set { m_bstrSubject = value; } }

        internal string m_bstrBody = "";
        public string Body { get { return m_bstrBody; } set { m_bstrBody = value; } }

        internal List<string> m_objRecipients = new List<string>();
        /// <summary>
        /// Null means messages go unsigned. EnableDkim sets it, and it stays in force for every
        /// later Send on this instance.
        /// </summary>
        internal Dkim m_objDkim = null;

        public void AddAddress(string Address)
        {
            // No check and no de-duplication: each entry gets its own RCPT TO and also joins the
            // To header, so a duplicate is sent twice.
            m_objRecipients.Add(Address);
        }

        /// <summary>
        /// Signs every message sent from now on with the private key of a PFX file.
        /// </summary>
        public void EnableDkim(string PfxPath, string Password, string Domain, string Selector, int Options)
        {
            m_objDkim = new Dkim();
            m_objDkim.m_objMailSender = this;
            // The certificate constructor reads the PFX here. A bad path or password throws its
            // own exception, not an AuxException.
            m_objDkim.SetCert(new X509Certificate2(PfxPath, Password));
            m_objDkim.SetParameters(Domain, Selector, Options);
        }

        public void Send()
        {
            if (m_bstrHost.Length == 0)
            {
                AuxException.Throw("Host is not specified.", MailErrors._ERROR_HOST_NONSPECIFIED, this);
            }

            // One header a line; the body with CRLF line ends and no trailing CRLF.
            string[] arrHeaders =
            {
                "From: " + m_bstrFrom + "\r\n",
                "To: " + string.Join(", ", m_objRecipients) + "\r\n",
                "Subject: " + m_bstrSubject + "\r\n",
                "Date: " + DateTime.UtcNow.ToString("r") + "\r\n",
                "MIME-Version: 1.0\r\n",
                "Content-Type: text/plain; charset=utf-8\r\n",
                "Content-Transfer-Encoding: 8bit\r\n"
            };
            // Example: "a\r\nb\n\n" becomes "a\nb\n\n", then "a\nb", then "a\r\nb". Trailing line
            // ends are dropped, and mixed line ends come out as CRLF.
            string bstrBody = m_bstrBody.Replace("\r\n", "\n").TrimEnd('\n').Replace("\n", "\r\n");

            StringBuilder sbMessage = new StringBuilder();
            if (m_objDkim != null)
            {
                // The signer sees the headers in the same order and bytes as on the wire, then the
                // blank separator line, then the body. The header is read only after
                // StopListening.
                m_objDkim.StartListening();
                foreach (string bstrHeader in arrHeaders)
                {
                    m_objDkim.ProcessData(Encoding.UTF8.GetBytes(bstrHeader));
                }
                m_objDkim.ProcessData(Encoding.UTF8.GetBytes("\r\n"));
                m_objDkim.ProcessData(Encoding.UTF8.GetBytes(bstrBody));
                m_objDkim.StopListening();
                sbMessage.Append(m_objDkim.GetDkimHeader() + "\r\n");
            }
            // The extra CRLF after the last header is the empty line that separates header from
            // body.
            sbMessage.Append(string.Concat(arrHeaders) + "\r\n");

            // Lines that begin with "." are doubled on the wire.
            foreach (string bstrLine in bstrBody.Split("\r\n"))
            {
                // Dot-stuffing: ".x" goes out as "..x", so the server doesn't read it as the end
                // of data.
                sbMessage.Append((bstrLine.StartsWith(".") ? "." : "") + bstrLine + "\r\n");
            }
            // Each body line already ends in CRLF, and Command appends one more. For the body
            // "Last" this gives "Last\r\n.\r\n", the end-of-data marker.
            sbMessage.Append(".");

            TcpClient objClient = null;
            try
            {
                // The constructor resolves the host and connects. Any failure is rethrown as
                // _ERROR_CONNECTFAILED with the original message.
                objClient = new TcpClient(m_bstrHost, m_nPort);
            }
            catch (Exception e)
            {
                AuxException.Throw(e.Message, MailErrors._ERROR_CONNECTFAILED, this);
            }

            // Disposal also runs when Check throws mid-session, so the connection closes without a
            // QUIT.
            using (objClient)
            {
                NetworkStream objStream = objClient.GetStream();
                StreamReader objReader = new StreamReader(objStream, Encoding.UTF8);

                // The server's greeting must be read before EHLO, or each later reply would be off
                // by one.
                Check(ReadReply(objReader));

                string bstrReply = Command(objStream, objReader, "EHLO " + Dns.GetHostName());
                // Only a 5xx reply to EHLO leads to HELO. A 4xx reply goes straight to Check and
                // throws.
                if (bstrReply.StartsWith("5"))
                {
                    bstrReply = Command(objStream, objReader, "HELO " + Dns.GetHostName());
                }
                Check(bstrReply);

                Check(Command(objStream, objReader, "MAIL FROM:<" + m_bstrFrom + ">"));
                foreach (string bstrRecipient in m_objRecipients)
                {
                    Check(Command(objStream, objReader, "RCPT TO:<" + bstrRecipient + ">"));
                }
                Check(Command(objStream, objReader, "DATA"));
                // The whole message goes out in one write, after DATA's 354 reply has passed
                // Check. The reply read here is the one the server sends after the final dot.
                Check(Command(objStream, objReader, sbMessage.ToString()));
                Check(Command(objStream, objReader, "QUIT"));
            }
        }

        // Sends one line and returns the server's reply.
        static string Command(NetworkStream Stream, StreamReader Reader, string Line)
        {
            // UTF-8 bytes go out as they are, so non-ASCII text in any line is sent as 8-bit data.
            byte[] arrLine = Encoding.UTF8.GetBytes(Line + "\r\n");
            Stream.Write(arrLine, 0, arrLine.Length);
            return ReadReply(Reader);
        }

        // Reads a reply with all its lines; "250-" goes on, "250 " ends it.
        static string ReadReply(StreamReader Reader)
        {
            string bstrReply = "";
            string bstrLine;

            // Example: "250-test" then "250 OK" gives "250-test\r\n250 OK\r\n". A line shorter
            // than four characters also ends the reply. If the stream closes first, the result is
            // whatever was read, possibly "".
            while ((bstrLine = Reader.ReadLine()) != null)
            {
                bstrReply += bstrLine + "\r\n";
                if (bstrLine.Length < 4 || bstrLine[3] != '-')
                {
                    break;
                }
            }
            return bstrReply;
        }

        // A 4xx or 5xx reply, or none, is an error of the server.
        void Check(string Reply)
        {
            // Only the first character of the first line decides. 2xx and 3xx replies, such as 354
            // after DATA, pass.
            if (Reply.Length == 0 || Reply[0] == '4' || Reply[0] == '5')
            {
                // Trim drops the final CRLF, so a one-line "550 no such user" becomes exactly that
                // message.
                AuxException.Throw(Reply.Trim(), MailErrors._ERROR_FROM_SMTPSERVER, this);
            }
        }
    }
}
