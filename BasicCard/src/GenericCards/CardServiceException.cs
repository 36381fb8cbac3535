/*
 * Exception for card service failures that reuses the status handling of CommsException with its
 * own message prefix. The status-based constructors call the protected base forms, so their
 * messages start with CardServiceException: alone. The text-based constructors go through the
 * public base forms, which add their own prefix as well, giving CommsException:
 * CardServiceException: followed by the text.
 */
using System;
using System.Runtime.Serialization;

using BasicCard;

namespace BasicCard.GenericCards {

    [Serializable, CLSCompliant(true)]
    public class CardServiceException : CommsException {

        public CardServiceException(StatusWord sw1sw2) :
            base(sw1sw2, "CardServiceException: " +
                GetErrorName(sw1sw2)) {}

        public CardServiceException(StatusWord sw1sw2, Exception innerException) :
            base(sw1sw2, "CardServiceException: " +
                GetErrorName(sw1sw2), innerException) {}

        public CardServiceException(string message, Exception innerException) :
            base("CardServiceException: " + message, innerException) {}

        public CardServiceException(string message) :
            base("CardServiceException: " + message) {}

        public CardServiceException(byte sw1, byte sw2) :
            this((StatusWord)(((sw1 & 0xFF) << 8) | (sw2 & 0xFF))) {}

        public CardServiceException(SerializationInfo info,
                                    StreamingContext context)  :
            base(info, context) {}
    }
}
