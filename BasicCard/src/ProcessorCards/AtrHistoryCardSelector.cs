/*
 * Selects cards by comparing only the historical bytes of their ATR against a pattern under a byte
 * mask, reusing the matching of its base selector. It narrows the ATR that the base reads down to
 * the historical bytes. Before matching, it treats a card whose type cannot be detected as a
 * processor card.
 */
using System;
using System.Text;
using BasicCard.GenericCards;
using BasicCard.Terminals;

namespace BasicCard.ProcessorCards
{
	/// <summary>
	/// Provides support for card selection depending a card's historical bytes.
	/// </summary>
	/// <remarks>Identification of a card by matching the historical bytes of its ATR
	/// or parts in a masked area.</remarks>
	/// <example>
	/// <para>Using AtrHistoryCardSelector to select a specific smart card:</para>
	/// <code>
	/// AtrHistoryCardSelector selector = null;
	/// CardService cs = null;
	/// // Find an existing smart card named "Name of a card"
	/// selector = new AtrHistoryCardSelector("Name of a card");
	/// cs = new CardService(null, selector, null);
	/// </code>
	/// </example>
    [Serializable]
    [System.CLSCompliant(true)]
    public class AtrHistoryCardSelector : AtrCardSelector {
		/// <summary>
		/// A selector by masking.
		/// </summary>
		/// <param name="history">A historical bytes to be masked and matched.</param>
		/// <param name="mask">Masking array.</param>
        public AtrHistoryCardSelector(byte[] history, byte[] mask) : base(history, mask) {
        }

		/// <summary>
		/// A history card selector.
		/// </summary>
		/// <param name="history">The historical bytes as ASCII text, matched completely.</param>
		public AtrHistoryCardSelector(string history) : this(Tools.GetStringBytes(history, Encoding.ASCII), new byte[history.Length]) {
			// Sets every mask byte to 0xFF, so each history byte must match exactly. The mask
			// length is the string's character count.
			for (int i = 0; i < mask.Length; i++) {
				mask[i] = (byte)0xFF;
			}
        }


		/// <summary>
		/// Returns the historical bytes of the card's ATR.
		/// </summary>
		/// <returns>Atr holding only the historical bytes, or null for non-processor cards.</returns>
		protected override Atr GetCardATR(ICardReader reader) 
        {

			Atr atr = base.GetCardATR(reader);
			// Only a ProcessorCardAtr carries historical bytes; any other ATR, or none, yields
			// null.
			if (atr != null && typeof(ProcessorCardAtr).IsInstanceOfType(atr)) {
				ProcessorCardAtr pAtr = (ProcessorCardAtr)atr;
				// Wraps just the historical bytes in a plain Atr, so the value handed back to the
				// base holds only those bytes.
				return new Atr(pAtr.HistoricalBytes);
			} else
				return null;
        }

		/// <summary>
		/// Checks whether the card in the given reader is selected.
		/// </summary>
		/// <remarks>A card of undetected type is treated as a processor card.</remarks>
		/// <returns>False if the reader failed.</returns>
		public override bool WantThisCard(ICardReader reader)
		{
			try {
				CardType type = reader.DetectCardType();
				if (CardType.Unknown == type) {
					// Stores Processor on the reader for an undetected card. A card detected as
					// any other type keeps its detected type.
					reader.CardType = CardType.Processor;
				}
				return base.WantThisCard(reader);
			}
			catch (CardReaderException) {
				// A CardReaderException rejects the card instead of propagating, while other
				// exception types still propagate.
				return false;
			}
		}

    }
}
