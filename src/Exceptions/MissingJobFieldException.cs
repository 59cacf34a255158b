/*
 * Serializable exception type with empty, message and message-plus-inner constructors, plus the
 * protected constructor that restores its state from SerializationInfo when it is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace MELDADEX.Central.ObjectFactory.Exceptions
{
    [Serializable]
    public class MissingJobFieldException : Exception
    {
        public MissingJobFieldException()
        {
        }

        public MissingJobFieldException(string message)
            : base(message)
        {
        }

        public MissingJobFieldException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected MissingJobFieldException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
