/*
 * Selects processor cards by the historical bytes of their ATR rather than by the full ATR.
 * GetCardATR hands the base class a new Atr holding only those bytes. WantThisCard treats a card
 * whose type cannot be detected as a processor card.
 */
using System;
using System.Text;

using BasicCard.GenericCards;
using BasicCard.Terminals;

namespace BasicCard.ProcessorCards
{
	[Serializable]
	[CLSCompliant(true)]
	public class AtrHistoryCardSelector : AtrCardSelector
	{
        public AtrHistoryCardSelector(byte[] history, byte[] mask) : base(history, mask)
		{
		}

        /// <summary>
        /// The mask gets one byte per character of the string and is filled with 0xFF after the
        /// base constructor has stored it.
        /// </summary>
        public AtrHistoryCardSelector(string history) : 
            this(Tools.GetStringBytes(history, Encoding.ASCII), new byte[history.Length])
        {
            for (int i = 0; i < mask.Length; i++)
                mask[i] = 0xFF;
        }

        protected override Atr GetCardATR(ICardReader reader)
        {
			Atr atr = base.GetCardATR(reader);

            if ((atr != null) && typeof(ProcessorCardAtr).IsInstanceOfType(atr))
            {
                ProcessorCardAtr pcatr = (ProcessorCardAtr)atr;
                return new Atr(pcatr.HistoricalBytes);
            }

            return null;
        }

        public override bool WantThisCard(ICardReader reader)
        {
            try
            {
                CardType ct = reader.DetectCardType();

                if (ct == CardType.Unknown)
                    reader.CardType = CardType.Processor;

                return base.WantThisCard(reader);
            }
            catch (CardReaderException)
            {
                // A reader error during detection or matching rejects the card instead of
                // propagating.
                return false;
            }
        }
	}
}
