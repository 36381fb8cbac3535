/*
 * Wraps an ATR and extracts its historical bytes only when HistoricalBytes is first read, then
 * caches them in a field that the constructor clears.
 */
using System;
using BasicCard.GenericCards;

namespace BasicCard.ProcessorCards
{
	[Serializable]
	[CLSCompliant(true)]
	public class ProcessorCardAtr : Atr
	{
		public ProcessorCardAtr(byte[] atr) : base(atr)
		{
			historical = null;
		}
        
		public byte[] HistoricalBytes => historical ?? (historical = Protocol.GetHistoricalCharacters(atr.GetBuffer(), atr.Length));

		private byte[] historical;
		
	}
}
