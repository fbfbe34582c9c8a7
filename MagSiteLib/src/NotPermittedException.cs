/*
 * Exception derived from ApplicationException; its constructors pass the message and inner
 * exception to the base class.
 */
using System;

namespace MagSiteLib
{
    public class NotPermittedException : ApplicationException
    {
        public NotPermittedException() { }
        public NotPermittedException(string msg) : base(msg) { }
        public NotPermittedException(string msg, Exception ex) : base(msg, ex) { }
    }
}
