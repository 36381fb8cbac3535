/*
 * Represents card and reader events as a fixed set of shared instances, each wrapping a
 * CardEventType. The four public static properties return instances made once at type
 * initialization, and the protected constructor stops code outside subclasses from creating more.
 * EventName turns the type into a short text name, and EventType exposes the type for comparisons.
 */
using System;

namespace BasicCard.Framework {
	/// <summary>
	/// This immutable class represents events that are triggered by or occur
	/// on a BasicCard.Terminals.CardReader.
	/// <p> This class is basically a type safe enum for the types shown in the
	/// following table</p>
	///	<table WIDTH=80% > 
	///	<tr BGCOLOR="#eeeedd"> 
	/// <td width="30%"> <font class="tableheadline"> Event</font> </td>
	///	<td width="*"> <font class="tableheadline"> Description </font> </td>
	///	</tr>
	///	<tr BGCOLOR="#ffffff"> 
	/// <td width="30%"> <code >INSERT</code> </td> 
	///	<td width="*"> inserting a card into a BasicCard.Terminals.CardReader onject</td> 
	///	</tr>
	///	<tr BGCOLOR="#ffffff"> 
	///	<td width="30%"> <code >REMOVE</code></td> 
	///	<td width="*">removing a card from a BasicCard.Terminals.CardReader object</td> 
	///	</tr>
	///	<tr BGCOLOR="#ffffff"> 
	///	<td width="30%"> <code >READER+</code></td> 
	///	<td width="*">A BasicCard.Terminals.CardReader has been added to its
	///	<code >BasicCard.Terminals.CardTerminal</code>. This event is sent to
	///	the <code >BasicCard.Terminals.CardTerminalListener</code> object.</td> 
	///	</tr>
	///	<tr BGCOLOR="#ffffff"> 
	///	<td width="30%"> <code >READER-</code></td> 
	///	<td width="*">A BasicCard.Terminals.CardReader has been removed from
	///	its
	///	<code >BasicCard.Terminals.CardTerminal</code>. This event is sent
	///	to the
	///	<code >BasicCard.Terminals.CardTerminalListener</code> object.</td> 
	///	</tr>
	///	</table> 
	/// <p> There is also support for the <code >STATUSCHANGE</code> event name.
	/// You can check event names by calling this instance's EventName
	/// method.</p>
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class CardEvent {
		/// <summary>
		/// Set once in the constructor and never changed, which keeps instances immutable.
		/// </summary>
		private CardEventType eventType;
		
		// all possible card events
		// might look like overhead but it guarantees easy recognition of card events
		/// <summary>
		/// This event indicates that a card has been inserted.
		/// </summary>
		public static CardEvent Insert {
			// Every call returns the same object, so two Insert events are the same reference.
			get {
				return insert;
			}
		}

		/// <summary>
		/// This event indicates that a card has been removed.
		/// </summary>
		public static CardEvent Remove {
			get {
				return remove;
			}
		}

		/// <summary>
		/// This event indicates that a card reader has been added to a
		/// BasicCard.Terminals.CardTerminal. This event type is always sent to the
		/// BasicCard.Terminals.CardTerminalListener object.
		/// </summary>
		public static CardEvent ReaderAdded {
			get {
				return readerAdded;
			}
		}
		
		/// <summary>
		/// This event indicates that a card reader has been removed from a
		/// BasicCard.Terminals.CardTerminal. This event type is always sent to the
		/// BasicCard.Terminals.CardTerminalListener object.
		/// </summary>
		public static CardEvent ReaderRemoved {
			get {
				return readerRemoved;
			}
		}

		/// <summary>
		/// These fields are initialized before any static property can return them, since static
		/// initializers run on first use of the type.
		/// </summary>
		private static CardEvent insert = new CardEvent(CardEventType.Insert);
		private static CardEvent remove = new CardEvent(CardEventType.Remove);
		private static CardEvent readerAdded =
			new CardEvent(CardEventType.ReaderAdded);
		private static CardEvent readerRemoved =
			new CardEvent(CardEventType.ReaderRemoved);

		/// <summary>
		/// Constructs a new card action event instance.
		/// This is protected to prevent new elements from being created.
		/// </summary>
		protected CardEvent(CardEventType eventType) {
			// Only the static initializers here or subclasses can call this, since the constructor
			// is protected.
			this.eventType = eventType;
		}

		/// <summary>
		/// Returns the string representation of this instance.
		/// </summary>
		/// <returns>the event name</returns>
		public string EventName {
			get {
				// StatusChange has a name here but no shared instance in this class; any type
				// outside these five cases, such as a value cast from an out-of-range integer,
				// yields UNKNOWN.
				switch (eventType) {
				  case CardEventType.Insert:
					return "INSERT";
				  case CardEventType.Remove:
					return "REMOVE";
				  case CardEventType.StatusChange:
					return "STATUSCHANGE";
				  case CardEventType.ReaderAdded:
					return "READER+";
				  case CardEventType.ReaderRemoved:
					return "READER-";
				  default:
					return "UNKNOWN";
				}
			}
		}

		/// <summary>
		/// Returns the type of this event.
		/// </summary>
		/// <returns>the event type</returns>
		public CardEventType EventType {
			// Callers can switch on this value instead of on the strings from EventName.
			get {
				return eventType; 
			}
		}
	}
}
