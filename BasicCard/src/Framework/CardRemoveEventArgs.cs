/*
 * Carries the reader, the originating card request and the card connection to handlers of a
 * card-removal event. Only library code can build it, because the constructor is internal. The
 * three values are set once at construction and afterwards only read through getters, so every
 * handler of one event sees the same objects.
 */
using System;
using BasicCard.Terminals;

namespace BasicCard.Framework
{
	/// <summary>
	/// Event arguments describing a card removal.
	/// </summary>
	/// <remarks>The EventArgs class for CardReader.CardRemove event.
	/// <para>
	/// Writing code to handle events is discussed in the topic
    /// <a href="../../Guide/Events.html">events</a> in the "BasicCard Concept manual".</para>
    /// </remarks>
    [Serializable, System.CLSCompliant(true)]
    public class CardRemoveEventArgs : System.EventArgs {
        private CardRequestBase cardRequest;
        private ICardReader cardReader;
        private ICardConnection connection;

        /// <summary>
        /// Stores the arguments as given without checking them, so any of the three properties
        /// returns null if the library passed null for it.
        /// </summary>
        internal CardRemoveEventArgs(
			CardRequestBase request, ICardReader reader, ICardConnection conn) {
			this.cardRequest = request ;
			this.cardReader = reader;
			this.connection = conn;
        }
		/// <summary>
		/// The reader the referenced card has been removed from.
		/// </summary>
		public ICardReader CardReader {
			get { return cardReader ; }
		}
        /// <summary>
        /// The card request that has caused the card removal.
		/// </summary>
        /// <remarks>
        /// This object is the same as passed into card reader's QueueRequest method
        /// causing the CardRemove event.
		/// <para>
		/// You can use it to identify whether the card removal belongs
		/// to your <c>QueueRequest</c>
		/// (in the case you've had several queued card requests)</para>
        /// </remarks>
		/// <seealso cref="CardReader">Card reader causing the event</seealso>
		public CardRequestBase CardRequest {
			get { return cardRequest ; }
		}
		/// <summary>
		/// The connection to the removed card.
		/// </summary>
		public ICardConnection Connection {
			get { return connection ; }
		}
	}
}
