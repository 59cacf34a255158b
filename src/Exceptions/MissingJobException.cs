/*
 * Serializable exception type offering the standard empty, message and message-plus-inner
 * constructors, and the protected serialization constructor used when the exception is
 * deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace MELDADEX.Central.ObjectFactory.Exceptions
{
    [Serializable]
    public class MissingJobException : Exception
    {
        public MissingJobException()
        {
        }

        public MissingJobException(string message)
            : base(message)
        {
        }

        public MissingJobException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected MissingJobException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
