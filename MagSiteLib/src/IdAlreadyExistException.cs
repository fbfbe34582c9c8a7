/*
 * Declares a serializable exception type that derives from ApplicationException; every constructor
 * only passes its arguments to the matching base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace MagSiteLib
{
    [Serializable()]
    public class IdAlreadyExistException : System.ApplicationException
    {
        public IdAlreadyExistException()
            : base() { }
        public IdAlreadyExistException(string message)
            : base(message) { }
        /// <summary>
        /// Serialization uses this constructor to rebuild the exception from stored data.
        /// </summary>
        protected IdAlreadyExistException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
        public IdAlreadyExistException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
