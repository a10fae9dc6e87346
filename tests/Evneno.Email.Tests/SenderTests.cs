/*
 * Runs MailSender against an in-process SMTP listener on a loopback port, which records each
 * command line and the DATA content. One test checks the envelope commands, the header order,
 * dot-stuffing and the body's line ends. Another enables DKIM with a throwaway certificate, parses
 * the signature tags, rebuilds the signed header text and verifies the signature with the
 * certificate's public key. The last checks the error codes for a missing host, a refused
 * recipient after the HELO fallback, and a port with nothing listening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Evneno.Email.Tests
{
    public class SenderTests
    {
        // A one-session SMTP listener on 127.0.0.1 that records the commands and the message.
        class SmtpListener
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which Port reads after Start.
            /// </summary>
            TcpListener m_objListener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Filled on the server task and read only after that task has been awaited.
            /// </summary>
            public List<string> m_objCommands = new List<string>();
            public string m_bstrData = "";
            public Task m_objTask;

            public SmtpListener(bool RefuseEhlo, bool RefuseRcpt)
            {
                m_objListener.Start();
                // Start runs before the task, so a client connecting right after construction
                // finds the port bound. Serve accepts exactly one session.
                m_objTask = Task.Run(() => Serve(RefuseEhlo, RefuseRcpt));
            }

            public int Port { get { return ((IPEndPoint)m_objListener.LocalEndpoint).Port; } }

            void Serve(bool RefuseEhlo, bool RefuseRcpt)
            {
                using TcpClient client = m_objListener.AcceptTcpClient();
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                writer.WriteLine("220 test ready");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    m_objCommands.Add(line);
                    string verb = line.Split(' ')[0];
                    if (verb == "EHLO")
                    {
                        // The embedded CRLF makes two reply lines, "250-test" and "250 OK", so the
                        // client's multi-line reading is exercised.
                        writer.WriteLine(RefuseEhlo ? "502 not here" : "250-test\r\n250 OK");
                    }
                    else if (verb == "RCPT" && RefuseRcpt)
                    {
                        // Check throws on this reply, the client closes the connection, ReadLine
                        // returns null, and the loop ends.
                        writer.WriteLine("550 no such user");
                    }
                    else if (verb == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        // Lines are kept as sent, so stuffed lines still carry their doubled dot,
                        // and the lone "." is not recorded.
                        while ((line = reader.ReadLine()) != ".")
                        {
                            m_bstrData += line + "\r\n";
                        }
                        writer.WriteLine("250 queued");
                    }
                    else
                    {
                        writer.WriteLine(verb == "QUIT" ? "221 bye" : "250 OK");
                    }
                }
                // Reached once the client has closed, and this lets the awaited task finish.
                m_objListener.Stop();
            }
        }

        static MailSender Sender(int nPort)
        {
            // The body has a line starting with "." and no trailing line end, to exercise stuffing
            // and the final CRLF.
            var sender = new MailSender { Host = "127.0.0.1", Port = nPort, From = "me@example.com", Subject = "Hello", Body = "Line one\r\n.x\r\nLast" };
            sender.AddAddress("a@example.com");
            sender.AddAddress("b@example.com");
            return sender;
        }

        [Fact]
        public async Task SendsToTwoRecipients()
        {
            var listener = new SmtpListener(false, false);
            Sender(listener.Port).Send();
            // The timeout makes a stuck listener fail the test instead of hanging it.
            await listener.m_objTask.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Contains("MAIL FROM:<me@example.com>", listener.m_objCommands);
            Assert.Contains("RCPT TO:<a@example.com>", listener.m_objCommands);
            Assert.Contains("RCPT TO:<b@example.com>", listener.m_objCommands);
            Assert.Equal("QUIT", listener.m_objCommands.Last());
            Assert.StartsWith("From: me@example.com\r\nTo: a@example.com, b@example.com\r\nSubject: Hello\r\nDate: ", listener.m_bstrData);
            Assert.Contains("\r\nContent-Type: text/plain; charset=utf-8\r\n", listener.m_bstrData);
            // The blank line ends the header, ".x" arrives as "..x", and "Last" gains a CRLF.
            Assert.EndsWith("\r\n\r\nLine one\r\n..x\r\nLast\r\n", listener.m_bstrData);
        }

        [Fact]
        public async Task SignsWithDkim()
        {
            using RSA rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=example.com", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The certificate is valid from a day ago to a day ahead, and it is written to a PFX
            // because EnableDkim loads from a path and password.
            X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            string bstrPfx = Path.GetTempFileName();
            File.WriteAllBytes(bstrPfx, cert.Export(X509ContentType.Pfx, "secret"));

            var listener = new SmtpListener(false, false);
            MailSender sender = Sender(listener.Port);
            sender.Body = "Signed body";
            sender.EnableDkim(bstrPfx, "secret", "example.com", "sel", 1 | 2);
            sender.Send();
            await listener.m_objTask.WaitAsync(TimeSpan.FromSeconds(10));
            File.Delete(bstrPfx);

            // Header fields as sent, continuation lines folded into their field.
            int nSplit = listener.m_bstrData.IndexOf("\r\n\r\n") + 2;
            // The split happens after each CRLF that is not followed by a space or tab, so folded
            // lines stay in their field. The filter drops the empty trailing piece.
            string[] arrFields = Regex.Split(listener.m_bstrData.Substring(0, nSplit), "(?<=\r\n)(?![ \t])").Where(f => f.Length > 0).ToArray();
            // Send writes the signature field above all the others.
            string bstrDkim = arrFields[0];
            Assert.StartsWith("DKIM-Signature:", bstrDkim);
            // 15 is the length of "DKIM-Signature:". The split on '=' is limited to two parts, so
            // base64 padding stays in the value.
            string bstrTags = Regex.Replace(bstrDkim.Substring(15), "\\s", "");
            var tags = bstrTags.Split(';').Select(t => t.Split('=', 2)).ToDictionary(t => t[0], t => t[1]);

            Assert.Equal("example.com", tags["d"]);
            // Subject and Date are expected to be left out of the signed field list.
            Assert.Equal("From:To:MIME-Version:Content-Type:Content-Transfer-Encoding", tags["h"]);
            // The body hash is expected over "Signed body" plus a single CRLF.
            Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("Signed body\r\n"))), tags["bh"]);

            // The rebuilt text has the fields in h order, each with its CRLF, then the signature
            // field. Greedy [^;]* removes the b= value through the field's final CRLF. The \s
            // before b= keeps bh= from matching.
            string bstrSigned = string.Concat(tags["h"].Split(':').Select(h => arrFields.First(f => f.StartsWith(h + ":"))))
                + Regex.Replace(bstrDkim, "(?<=\\sb=)[^;]*$", "");
            Assert.True(cert.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(bstrSigned), Convert.FromBase64String(tags["b"]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public async Task RaisesCodedErrors()
        {
            var sender = new MailSender();
            // A fresh sender has an empty Host, so Send throws before any connection.
            Assert.Equal((int)MailErrors._ERROR_HOST_NONSPECIFIED, Assert.Throws<AuxException>(() => sender.Send()).Code);

            // A refused EHLO falls back to HELO; a refused recipient ends the send.
            var listener = new SmtpListener(true, true);
            var e = Assert.Throws<AuxException>(() => Sender(listener.Port).Send());
            Assert.Equal((int)MailErrors._ERROR_FROM_SMTPSERVER, e.Code);
            Assert.Equal("550 no such user", e.Message);
            await listener.m_objTask.WaitAsync(TimeSpan.FromSeconds(10));
            // Index 0 holds the refused EHLO, so the next command must be the HELO.
            Assert.StartsWith("HELO ", listener.m_objCommands[1]);

            // A port is bound and released again, so nothing is listening when the sender
            // connects.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int nPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.Equal((int)MailErrors._ERROR_CONNECTFAILED, Assert.Throws<AuxException>(() => Sender(nPort).Send()).Code);
        }
    }
}
