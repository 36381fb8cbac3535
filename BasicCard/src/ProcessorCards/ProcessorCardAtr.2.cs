/*
 * An ATR for processor cards that extracts its historical bytes on first request and caches them
 * for later reads.
 */
using System;

using BasicCard.GenericCards;

namespace BasicCard.ProcessorCards
{
	[Serializable]
	[CLSCompliant(true)]
	public class ProcessorCardAtr : Atr
	{
        private byte [] historical;

        public ProcessorCardAtr(byte [] atr) : base(atr)
		{
            historical = null;
		}

        public byte [] HistoricalBytes
        {
            get
            {
                // Null means the bytes have not been extracted yet.
                if (historical == null)
                    historical = Protocol.GetHistoricalCharacters(atr.GetBuffer(), atr.Length);

                return historical;
            }
        }
	}
}
