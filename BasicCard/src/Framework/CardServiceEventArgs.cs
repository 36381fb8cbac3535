/*
 * Describes one card-service event to the handler given to a card service, and lets that handler
 * answer through two flags. Only the library creates it. CancelServiceRequest and ServiceConsumed
 * can be set to true only while the event type is Starting. Otherwise they are just stored here
 * and read back through their getters; the event type and service are fixed at construction.
 */
using System;
using BasicCard.GenericCards;

namespace BasicCard.Framework
{
	/// <summary>
	/// Event arguments of a card service event.
	/// </summary>
	/// <remarks>This class contains all the relevant information of a card service event.
	/// <para>
	/// So that you can do event-driven ICC/PICC card support, chose event
	/// <c>CardServiceStatus</c>. This event is routed to your event handler specified
	/// in the card service constructor call.
	/// </para>
	/// </remarks>
	/// <example>
	/// <para>This example shows how to  use event
	/// <c>CardServiceStatus</c> in your program.</para>.
	/// <para>Sample code:</para>
	/// <code>
	/// using System;
	/// using BasicCard;
    /// using BasicCard.Terminals;
	///
	/// class EventExample {
	///		public static void Main (String[] args) {
	///			new EventExample ();
	///		}
	///
	///		public EventExample () {
	///			CardService card = new CardService (null, null, new CardServiceEventHandler (HandleEvent));
	///			Console.WriteLine ("Please insert or remove any smart card.");
	///			Console.WriteLine (&quot;Hit Enter to exit.&quot;);
	///			Console.ReadLine ();
	///		}
	///
	///		private	static void HandleEvent (Object sender, CardServiceEventArgs e) {
	///			Console.WriteLine (&quot;{0}&quot;, e.EventType.ToString ());
	///		}
	/// }
	/// </code>
	/// </example>
    [Serializable, System.CLSCompliant(true)]
    public class CardServiceEventArgs : EventArgs {
        private CardServiceEventType eventType;
        private GenericCards.ICardService cardService;
        /// <summary>
        /// Both flags start false. For any event other than Starting they can only ever be false,
        /// because setting true throws.
        /// </summary>
        bool cancelServiceRequest;
        bool consumed = false;

		/// <summary>
		/// For generation by BasicCard library.
		/// </summary>
		internal CardServiceEventArgs (GenericCards.ICardService cardService, CardServiceEventType eventType) {
			this.cardService = cardService;
            this.eventType = eventType;
        }
        /// <summary>
        /// As in event handler parameter list
        /// </summary>
        /// <remarks>Always use enumerated values, as new value may be added in future releases.
        /// Ignore new values: your code should anyway handle this event.</remarks>
        public CardServiceEventType EventType {
            get { return eventType ; }
        }
		/// <summary>
		/// Sets CancelServiceRequest
		/// </summary>
		/// <exception cref="System.InvalidOperationException">If EventType is other than
		/// CardServiceEventType.Starting.</exception>
		public bool CancelServiceRequest {
			get { return cancelServiceRequest; }
			set {
				// Only a true value is checked against the event type, and assigning false is
				// always accepted, so clearing the flag never throws. For example, with EventType
				// Starting both true and false are stored. With any other type, true raises
				// InvalidOperationException and the flag keeps its previous value.
				if (value && (CardServiceEventType.Starting != eventType)) {
					throw new System.InvalidOperationException("Cancel not accepted for this event type.");
				} else
					cancelServiceRequest = value;
			}
		}
		/// <summary>
		/// Sets ServiceConsumed
		/// </summary>
		/// <exception cref="System.InvalidOperationException">If EventType is other than
		/// CardServiceEventType.Starting.</exception>
		public bool ServiceConsumed {
			get { return consumed; }
			set {
				// Same rule as CancelServiceRequest: only the value true is restricted to the
				// Starting event, and false is always stored.
				if (value && (CardServiceEventType.Starting != eventType)) {
					throw new System.InvalidOperationException("Consumed is not accepted for this event type.");
				} else
				consumed = value;
			}
		}
		/// <summary>
		/// The card service the event belongs to.
		/// </summary>
        public GenericCards.ICardService CardService {
            get { return cardService ; }
        }
    }
}
