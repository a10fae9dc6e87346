using System;

namespace Evneno.Email
{
    /// <summary>
    /// Reads a mail queue's log: opens it, refreshes, clears and closes it.
    /// </summary>
    public class MailLogger
    {
        internal LogRecords m_objRecords = new LogRecords();

        public MailLogger()
        {
            m_objRecords.m_objLogger = this;
        }

        public LogRecords OpenLog(string Path)
        {
            m_objRecords.Open(Path);
            return m_objRecords;
        }

        public void Refresh()
        {
            m_objRecords.Refresh();
        }

        public void Clear()
        {
            m_objRecords.Clear();
        }

        public void Close()
        {
            m_objRecords.Close();
        }
    }
}
