using System;
using System.Runtime.Serialization;

namespace BasicCard.Terminals
{
    /*****************  exceptions  *****************************************/
    /**
     * Class for exceptions raised by card readers.
     */
    [Serializable]
    [CLSCompliant(true)]
    public class CardReaderException : CommsException
    {       
        /**
        * Initializes the exception using the given error code.
        */
        public CardReaderException(StatusWord sw1sw2)
            : base(sw1sw2, "CardReaderException: " + GetErrorName(sw1sw2))
        {
        }


        /**
        * Initializes the exception using the given error code parts.
        */
        public CardReaderException(byte sw1, byte sw2)
            : this((StatusWord)(((sw1 & 0xff) << 8) | (sw2 & 0xff)))
        {
        }

        /**
       * Initializes the exception with serialized data
       */
        public CardReaderException(
                SerializationInfo info,
                StreamingContext context)
            : base(info, context)
        {
        }
    }
}
