/*
 * Defines an exception that carries a Kind reason along with the usual message and inner
 * exception. Every public constructor chains down to the three-argument constructor, and only that
 * constructor sets Reason.
 */
using System;
using System.Runtime.Serialization;

namespace Dalie64.DcaApp
{
    [Serializable]
    internal class DcaException : Exception
    {
        public enum Kind
        {
            Unknown, MissingIndividualId, MissingInterface, NoResponse
        }

        /// <summary>
        /// After deserialization through the protected constructor, Reason keeps the enum's default
        /// value, which is Unknown.
        /// </summary>
        public DcaException.Kind Reason { get; private set; }

        public DcaException() : this(DcaException.Kind.Unknown)
        {
        }
        public DcaException(string theMessage, Exception theInnerException) : this(DcaException.Kind.Unknown, theMessage, theInnerException)
        {
        }
        /// <summary>
        /// Passes string.Empty rather than null as the message.
        /// </summary>
        public DcaException(DcaException.Kind theReason) : this(theReason, string.Empty)
        {
        }
        public DcaException(DcaException.Kind theReason, string theMessage) : this(theReason, theMessage, null)
        {
        }
        public DcaException(DcaException.Kind theReason, string theMessage, Exception theInnerException) : base(theMessage, theInnerException)
        {
            Reason = theReason;
        }
        protected DcaException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
