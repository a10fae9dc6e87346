using System;

namespace Evneno.Email
{
    /// <summary>
    /// An error of the TLS building blocks, with its type and where it arose.
    /// </summary>
    class TlsException : Exception
    {
        public TlsExceptionType m_nType;
        public TlsExceptionLocation m_nLocation;

        public TlsException(string Message, TlsExceptionType Type, TlsExceptionLocation Location) : base(Message)
        {
            m_nType = Type;
            m_nLocation = Location;
        }
    }
}
