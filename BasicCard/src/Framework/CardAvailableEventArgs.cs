/*
 * Carries the outcome of a card arriving in a reader to its event handlers: the reader, the
 * request that was queued, and either a connection or the exception from a failed connect. Only
 * the library creates it, through the internal constructor. The observer reference it holds lets a
 * handler finish service probing by calling AttachService, which hands the service and the stored
 * connection on to that observer. None of the values change after construction.
 */
using System;
using BasicCard.Terminals;
using BasicCard.GenericCards;

namespace BasicCard.Framework
{
	/// <summary>
	/// Event arguments describing a card that has become available.
	/// </summary>
    /// <remarks>The EventArgs class for CardReader.CardAvailable event.
    /// <para>
    /// Writing code to handle events is discussed in the topic
    /// <a href="../../Guide/Events.html">events</a> in the "BasicCard Concept manual".
    /// </para>
    /// </remarks>
    [Serializable, System.CLSCompliant(true)]
    public class CardAvailableEventArgs : System.EventArgs {
        private CardRequestBase cardRequest;
        private ICardReader cardReader;
        private ICardConnection connection;
        private Exception exception;
        /// <summary>
        /// Kept only so that AttachService can pass the probed service back to the observer that
        /// raised the event.
        /// </summary>
        private CardReaderObserver observer;
		/// <summary>A new CardAvailableEventArgs. 
		/// </summary>
		/// <remarks>You should not need this constructor.</remarks>
        internal CardAvailableEventArgs (
            CardRequestBase request, 
            ICardReader reader, 
            ICardConnection conn,
            Exception ex,
            CardReaderObserver observer) {
			// No argument is checked. Connection and exception may both be null, and the remarks
			// on the Exception property give each combination its meaning.
			this.cardRequest = request ;
			this.cardReader = reader;
            this.connection = conn;
            this.exception = ex;
			this.observer = observer;
		}
		/// <summary>
		/// The reader the card has become available in.
		/// </summary>
		public ICardReader CardReader {
			get { return cardReader ; }
		}
        /// <summary>
        /// The card request that has caused the card availability.
        /// </summary>
        /// <remarks>
        /// This object is the same as passed into card reader's QueueRequest method
        /// causing the CardAvailable event.
        /// <para>
        /// You can use it to identify whether the card availability belongs
        /// to your QueueRequest (in the case you've had several queued
        /// card requests)
        /// </para>
        /// </remarks>
		/// <seealso cref="CardReader">Card reader causing the event</seealso>
		public CardRequestBase CardRequest {
			get { return cardRequest ; }
		}
        /// <summary>
        /// A connection to the available card
        /// </summary>
		public ICardConnection Connection {
			get { return connection ; }
		}
        /// <summary>
        /// In the case your sender needs to signal an exception.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If connection is null, and also exception is null, it is assumed
        /// the EventHandler has connected itself and not requested
        /// the CardReaderObserver to connect.
        /// In the case this connect fails, there is no point to signal anything
        /// to the observer.
        /// </para>
        /// <para>
        /// If connection is null, and exception is not null,
        /// the EventHandler sender did try to connect but the connect
        /// has failed. The CardReaderObserver will signal an exception to
        /// its client (provided the client has requested blocking).
        /// </para>
        /// </remarks>
        public Exception Exception {
            get { return exception; }
        }
		/// <summary>
		/// If this EventHandler has attached a service, the client
		/// service probing code must be able to set a connection.
		/// The client service finishes probing by setting this connection. 
		/// </summary>
		/// <param name="service">Must be same as selected by CardSelector</param>
		public void AttachService(GenericCards.ICardService service) {
			// The connection is read once into a local, so the null check and the call to
			// InitService use the same value. A handler can attach a service only when the event
			// carries a connection; otherwise InvalidOperationException is raised and the observer
			// is not called.
			ICardConnection conn = Connection;
			if (null == conn)
				throw new InvalidOperationException();
			observer.InitService(service, conn);
		}
    }
}
