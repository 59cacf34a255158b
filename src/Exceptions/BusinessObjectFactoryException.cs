/*
 * Serializable exception type with the usual four constructors: none, a message, a message with an
 * inner exception, and the protected one that rebuilds the exception from SerializationInfo during
 * deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace MELDADEX.Central.ObjectFactory.Exceptions
{
    [Serializable]
    public class BusinessObjectFactoryException : Exception
    {
        public BusinessObjectFactoryException()
        {
        }

        public BusinessObjectFactoryException(string message)
            : base(message)
        {
        }

        public BusinessObjectFactoryException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected BusinessObjectFactoryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
