/*
 * Exception type with message and inner-exception constructors, plus a protected constructor that
 * restores it from SerializationInfo and StreamingContext.
 */
using System.Runtime.Serialization;

namespace MELDADEX.Central.ObjectFactory.Exceptions
{
    public class InvalidJobException : System.Exception
    {
        public InvalidJobException() { }
        public InvalidJobException(string message) : base(message) { }
        public InvalidJobException(string message, System.Exception innerException) : base(message, innerException) { }
        protected InvalidJobException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
