/*
 * Two CommsException subclasses pass the status word to the protected base constructor with their
 * own prefix. Their messages therefore start "CardException: " or "CardServiceException: " instead
 * of "CommsException: ", and HResult is derived in the same way.
 */
using System;

namespace BasicCard.GenericCards
{
    [Serializable]
	[CLSCompliant(true)]
    public class CardException : CommsException
    {
		public CardException(StatusWord sw1sw2) :
            base(sw1sw2, "CardException: " + GetErrorName(sw1sw2))
		{
		}

		/// <summary>
		/// Joins SW1 and SW2 into one status word exactly as GetSW1SW2 does.
		/// </summary>
		public CardException(byte sw1, byte sw2) : this((StatusWord)(((sw1 & 0xFF) << 8) | (sw2 & 0xFF)))
		{
		}
	}
	
    [Serializable]
    [CLSCompliant(true)]
	public class CardServiceException : CommsException
	{
		public CardServiceException(StatusWord sw1sw2) :
            base(sw1sw2, "CardServiceException: " + GetErrorName(sw1sw2))
		{
		}

        public CardServiceException(StatusWord sw1sw2, Exception innerException) :
            base(sw1sw2, "CardServiceException: " + GetErrorName(sw1sw2), innerException)
        {
        }

		public CardServiceException(byte sw1, byte sw2) : this((StatusWord)(((sw1 & 0xFF) << 8) | (sw2 & 0xFF)))
		{
		}
	}
}
