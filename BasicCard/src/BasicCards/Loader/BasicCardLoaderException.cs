/*
 * Loader exception that adds a ReasonEnum saying why loading an application image failed. It is
 * built from text only, so its status is swOther, set by the base constructors. GetObjectData
 * writes the reason after the base data, and the serialization constructor reads it back under the
 * same key.
 */
using System;
using System.Runtime.Serialization;

using BasicCard;
using BasicCard.GenericCards;

namespace BasicCard.BasicCards.Loader {

    [Serializable, CLSCompliant(true)]
    public class BasicCardLoaderException : CardServiceException, ISerializable {

        [Serializable, CLSCompliant(true)]
        public enum ReasonEnum {
            Unknown = 0,                    // catch-all
            InvalidImage,
            ImageVersionNotSupported,
            InvalidCard,
            LoadError
        }

        ReasonEnum reason;

        public ReasonEnum Reason { 
            get { return reason; }
        }

        public BasicCardLoaderException(string message, Exception innerException,
                ReasonEnum reason) : base(message, innerException) {
            this.reason = reason;
        }

        public BasicCardLoaderException(string message,
                ReasonEnum reason) : base(message) {
            this.reason = reason;
        }

        public BasicCardLoaderException(SerializationInfo info,
                                        StreamingContext context) :
            base(info, context) {
            // Casting the stored int back accepts any number, so a value outside the listed
            // members yields an unnamed ReasonEnum.
            reason = (ReasonEnum)info.GetInt32("BCLE_reason");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
            info.AddValue("BCLE_reason", (int)reason);
        }
    }
}
