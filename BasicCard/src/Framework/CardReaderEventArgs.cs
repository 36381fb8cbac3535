/*
 * Carries the reader that raised an event together with the CardEvent that describes it, as the
 * argument of reader event handlers.
 */
using System;

namespace BasicCard.Framework {
	/// <summary>
	/// This class holds all information about a event that concerns a
	/// card reader. The <code>CardEvent</code> property indicates which event
	/// has occurred.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class CardReaderEventArgs : System.EventArgs {
		private CardEvent cardEvent;
		private BasicCard.Terminals.ICardReader cardReader;

		/// <summary>
		/// Constructs a new card reader event.
		/// </summary>
		/// <param name="cardReader">the source card reader</param>
		/// <param name="cardEvent">the type of the card reader event</param>
		internal CardReaderEventArgs(BasicCard.Terminals.ICardReader cardReader,
			CardEvent cardEvent) {
			// The constructor is internal, so only this assembly creates these arguments; both
			// values are stored as given, with no null check, and never change afterwards.
			this.cardReader = cardReader;
			this.cardEvent = cardEvent;
		}

		/// <summary>
		/// Returns the source card reader of this event.
		/// </summary>
		/// <returns>the card reader</returns>
		public BasicCard.Terminals.ICardReader CardReader {
			get {
				return cardReader;
			}
		}

		/// <summary>
		/// Returns the event type of this event.
		/// </summary>
		/// <returns>a card event</returns>
		public CardEvent CardEvent {
			get {
				return cardEvent;
			}
		}
	}
}
