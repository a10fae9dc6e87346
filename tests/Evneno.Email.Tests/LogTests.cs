/*
 * Exercises MailLogger and its LogRecords on a temporary file holding five log lines. The tests
 * check the parsed status, file name, recipient, time and raw text, 1-based indexing with
 * out-of-range errors, and the error for a missing file. They also check that Refresh shows lines
 * appended after opening, and that Clear truncates the file and empties the records. xUnit builds
 * a new instance per test, so each test gets its own temp file, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Evneno.Email.Tests
{
    public class LogTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, and each test then overwrites it.
        /// </summary>
        string m_bstrPath = Path.GetTempFileName();

        /// <summary>
        /// The lines cover the four status prefixes, a success line with "Received message", a full
        /// path, "File:" names, and "To:&lt;" and "Original-Recipient=" recipients.
        /// </summary>
        const string Log =
            "2026-12-13 10:00:01.000 SUCCESS: Message C:\\Queue\\msg1.eml sent To:<a@b.com> ok\r\n" +
            "2026-12-13 10:00:02.000 FAILURE: File:msg2.eml Original-Recipient=rfc822;c@d.com\r\n" +
            "2026-12-13 10:00:03.000 ERROR: File:msg3.eml To:<e@f.com> Original-Recipient=x@y.com\r\n" +
            "2026-12-13 10:00:04.000 SYSTEM: Queue C:\\Queue started\r\n" +
            "2026-12-13 10:00:05.000 SUCCESS: Received message File:msg5.eml To:<g@h.com>\r\n";

        public void Dispose()
        {
            File.Delete(m_bstrPath);
        }

        static int Code(Action action)
        {
            return Assert.Throws<AuxException>(action).Code;
        }

        [Fact]
        public void ReadsEntriesOfALog()
        {
            File.WriteAllText(m_bstrPath, Log);
            LogRecords records = new MailLogger().OpenLog(m_bstrPath);

            Assert.Equal(5, records.Count);
            var statuses = new List<string>();
            foreach (LogEntry entry in records)
            {
                statuses.Add(entry.Status);
            }
            // The fifth line is logged as SUCCESS, but the expected status is RECEIVED because of
            // its "Received message" text.
            Assert.Equal(new[] { "SUCCESS", "FAILURE", "ERROR", "SYSTEM", "RECEIVED" }, statuses);
            // Entries are indexed from 1. The name is expected without its path, so
            // "C:\Queue\msg1.eml" gives "msg1.eml".
            Assert.Equal(new[] { "msg1.eml", "msg2.eml", "msg3.eml", "Queue", "msg5.eml" },
                new[] { records[1].FileName, records[2].FileName, records[3].FileName, records[4].FileName, records[5].FileName });
            // "Original-Recipient=" runs to the end of the line and wins over "To:<".
            Assert.Equal(new[] { "a@b.com", "rfc822;c@d.com", "x@y.com", "", "g@h.com" },
                new[] { records[1].Recipient, records[2].Recipient, records[3].Recipient, records[4].Recipient, records[5].Recipient });
            // The milliseconds in the log line are zero, so the parsed time equals whole seconds.
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 5), records[5].Time);
            Assert.StartsWith("2026-12-13 10:00:02.000 FAILURE", records[2].Text);

            // Both index 0 and Count + 1 fall outside the 1-based range.
            Assert.Equal((int)LogErrors._ERROR_OUTOFRANGE, Code(() => { var e = records[0]; }));
            Assert.Equal((int)LogErrors._ERROR_OUTOFRANGE, Code(() => { var e = records[6]; }));
            Assert.Equal((int)LogErrors._ERROR_OPENLOG, Code(() => new MailLogger().OpenLog(m_bstrPath + ".missing")));
        }

        [Fact]
        public void RefreshShowsAppendedLines()
        {
            File.WriteAllText(m_bstrPath, Log);
            var logger = new MailLogger();
            LogRecords records = logger.OpenLog(m_bstrPath);

            File.AppendAllText(m_bstrPath, "2026-12-13 10:00:06.000 FAILURE: File:msg6.eml To:<i@j.com>\r\n");
            // OpenLog hands back the logger's single LogRecords, so the records object already
            // held by the test sees the sixth line.
            logger.Refresh();

            Assert.Equal(6, records.Count);
            Assert.Equal("msg6.eml", records[6].FileName);
        }

        [Fact]
        public void ClearEmptiesTheFile()
        {
            File.WriteAllText(m_bstrPath, Log);
            var logger = new MailLogger();
            LogRecords records = logger.OpenLog(m_bstrPath);

            // Clear acts on both the file (checked by its byte length) and the loaded entries.
            logger.Clear();

            Assert.Equal(0, new FileInfo(m_bstrPath).Length);
            Assert.Equal(0, records.Count);
        }
    }
}
