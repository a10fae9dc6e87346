using System;

namespace Evneno.Email
{
    /// <summary>
    /// The error that MailSender and MailLogger raise: a message and its numeric error code.
    /// </summary>
    public class AuxException : Exception
    {
        internal int m_nCode;
        public int Code { get { return m_nCode; } }

        internal AuxException(string Message, int Code) : base(Message)
        {
            m_nCode = Code;
        }

        internal static void Throw(string Message, MailErrors Code, MailSender Sender)
        {
            throw new AuxException(Message, (int)Code);
        }

        internal static void Throw(string Message, LogErrors Code, MailLogger Logger)
        {
            throw new AuxException(Message, (int)Code);
        }
    }
}
