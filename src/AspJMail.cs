/*
 * Reads a mail log into parsed entries. LogRecords.Open reads the file line by line and hands each
 * line to LogEntry.Set, which pulls out a file name, a timestamp, a status keyword and a
 * recipient. The entries are served by 1-based index or by enumeration. Open stores the path that
 * Clear and Refresh reuse, so it must run before either of them. TlsCipherSpec only holds a cipher
 * suite code together with its algorithm and size values.
 */
namespace Evneno.Email
{
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;

using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;



public class LogEntry
{
    // properties:
    internal DateTime m_dtTime;
    public DateTime Time { get { return m_dtTime; } }

    internal string m_bstrFileName = "";
    public string FileName { get { return m_bstrFileName; } }

    internal string m_bstrRecipient = "";
    public string Recipient { get { return m_bstrRecipient; } }

    internal string m_bstrStatus = "";
    public string Status { get { return m_bstrStatus; } }

    internal string m_bstrText = "";
    public string Text { get { return m_bstrText; } }

    internal LogEntry() { }

    /// <summary>
    /// Parses one log line into all fields. An empty line resets every field except the recipient
    /// and returns early.
    /// </summary>
    internal void Set(string Text)
    {
        m_bstrText = Text;

        // Is the string empty?
        if (m_bstrText.Length == 0)
        {
            m_bstrFileName = "";
            m_dtTime = DateTime.MinValue;
            m_bstrStatus = "";
            return;
        }

        // parse filename from log entry:
        int p = m_bstrText.IndexOf("File:");
        int q;

        // The file name starts after "File:" or after the last backslash, and runs to the next
        // space or to the end of the line. For example, "... File:a.eml sent" gives "a.eml".
        if (p == -1)
        {
            p = 0;
            while ((q = m_bstrText.IndexOf("\\", p)) != -1)
            {
                p = q + 1;
            }
            if (p == 0)
            {
                p = m_bstrText.Length - 1;
            }
        }
        else
        {
            p += 5;
        }
            
        int r = m_bstrText.IndexOf(" ", p);
        
        if (r != -1)
        {
            m_bstrFileName = m_bstrText.Substring(p, r - p);
        }
        else
        {
            m_bstrFileName = m_bstrText.Substring(p, m_bstrText.Length - p);
        }
        
        // convert the first 23 characters to DateTime
        if (m_bstrText.Length >= 23)
        {
            if (! DateTime.TryParse(m_bstrText.Substring(0, 23), out m_dtTime))
            {
                return;
            }
        }
        
        // Parse the status:
        m_bstrStatus = "";
        
        // The "Received message" test must come before the plain SUCCESS test, because that text
        // also contains " SUCCESS: ".
        if (m_bstrText.IndexOf(" SUCCESS: Received message ") > -1)
        {
            m_bstrStatus = "RECEIVED";
        }
        else if (m_bstrText.IndexOf(" SUCCESS: ") > -1)
        {
            m_bstrStatus = "SUCCESS";
        }
        else if (m_bstrText.IndexOf(" FAILURE: ") > -1)
        {
            m_bstrStatus = "FAILURE";
        }
        else if (m_bstrText.IndexOf(" ERROR: ") > -1)
        {
            m_bstrStatus = "ERROR";
        }
        else if (m_bstrText.IndexOf(" SYSTEM: ") > -1)
        {
            m_bstrStatus = "SYSTEM";
        }
        
        // Parse the recipient:
        m_bstrRecipient = "";
    
        string[] arrBegin = new string[2] { "Original-Recipient=", "To:<" };
        string[] arrEnd = new string[2] { "", ">" };

        for (int i = 0; i < 2; i++)
        {
            int l = m_bstrText.IndexOf(arrBegin[i]);
            
            if (l != -1)
            {
                int e = (arrEnd[i].Length > 0) ? m_bstrText.IndexOf(arrEnd[i], l) : m_bstrText.Length;
                
                if (e != -1)
                {
                    m_bstrRecipient = m_bstrText.Substring(l + arrBegin[i].Length, e - l - arrBegin[i].Length);
                    
                    return;
                }
            }
        }
    } // Set()
}

public class LogRecords: IEnumerable
{
    internal MailLogger m_objLogger;
    internal FileStream m_objFile;
    internal string m_bstrPath;
    internal List<LogEntry> m_LogEntries = new List<LogEntry>();

    internal LogRecords() { }

    public IEnumerator GetEnumerator()
    {
        return m_LogEntries.GetEnumerator();
    }

    public LogEntry this[int index]
    {
        get
        {
            // Indexing is 1-based, so valid values run from 1 to Count.
            if ((index < 1) || (index > m_LogEntries.Count))
            {
                AuxException.Throw("Index out of range.", LogErrors._ERROR_OUTOFRANGE, m_objLogger);
            }

            return m_LogEntries[index - 1];
        }
    }

    public int Count 
    { 
        get { return m_LogEntries.Count; } 
    }

    internal void Open(String Path)
    {
        // Close empties the list first, so the new lines replace the old entries instead of being
        // added to them.
        Close();

        m_bstrPath = Path;

        try
        {
            // FileShare.ReadWrite allows the file to be read while another handle still has it
            // open for writing.
            using (var fs = File.Open(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    string sLine;

                    while ((sLine = sr.ReadLine()) != null)
                    {
                        var Entry = new LogEntry();

                        Entry.Set(sLine);

                        m_LogEntries.Add(Entry);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Any I/O or decoding failure is reported through AuxException with the open-log error
            // code.
            AuxException.Throw(e.Message, LogErrors._ERROR_OPENLOG, m_objLogger);
        }
    }

    internal void Close()
    {
        if (m_objFile != null)
        {
            m_objFile.Close();
            m_objFile = null;
        }

        m_LogEntries.Clear();
    }

    internal void Clear()
    {
        Close();

        // FileMode.Truncate empties the file at the path stored by Open. The second Close then
        // releases the handle and leaves the list empty.
        m_objFile = File.Open(m_bstrPath, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite);

        Close();
    }

    internal void Refresh()
    {
        // Rereads the whole file from the stored path and rebuilds every entry.
        Open(m_bstrPath);
    }
} // LogRecords

internal class TlsCipherSpec
{
    public UInt16 m_nCode;
    public TlsCipherAlgorithm m_nCipher;
    public TlsMacAlgorithm m_nMac;
    public int m_nKeySize;
    public int m_nMaterialKeySize;
    public int m_nIVSize;

    public TlsCipherSpec(UInt16 code, TlsCipherAlgorithm cipher, TlsMacAlgorithm mac, int keysize, int mkeysize, int ivsize)
    {
        m_nCode = code;
        m_nCipher = cipher;
        m_nMac = mac;
        m_nKeySize = keysize;
        m_nMaterialKeySize = mkeysize;
        m_nIVSize = ivsize;
    }
} // TlsCipherSpec

} // namespace Evneno.Email
