using System;

namespace BasicCard.Framework
{
	/// <summary>
	/// Specifies a Smart Card reader event type.
	/// </summary>

	[Serializable]
	[CLSCompliant(true)]
	public class CardEvent
	{
		/// <summary>
		///  A Smart Card is inserted in a monitored reader.
		/// </summary>

		public static CardEvent Insert
		{
			get
			{
				return insert;
			}
		}

		/// <summary>
		/// A smart card is removed from a monitored reader.
		/// </summary>

		public static CardEvent Remove
		{
			get
			{
				return remove;
			}
		}
		

		/// <summary>
		/// Event type.
		/// </summary>

		private CardEventType eventType;

		/// <summary>
		/// Protected constructor that instanciates cardevents.
		/// </summary>
		/// <param name="eventType">The event type.</param>

		protected CardEvent(CardEventType eventType)
		{
			this.eventType = eventType;
		}

		/// <summary>
		/// Provides the event string representation.
		/// </summary>

		public string EventName
		{
			get
			{
				// Only Insert and Remove instances are created here; StatusChange and UNKNOWN are
				// reachable only through subclasses, since the constructor is protected.
				switch(eventType)
				{
					case CardEventType.Insert :
						return "INSERT";

					case CardEventType.Remove :
						return "REMOVE";

					case CardEventType.StatusChange :
						return "STATUSCHANGE";

					default :
						return "UNKNOWN";
				}

			}
		}

		/// <summary>
		/// Provides the event type.
		/// </summary>

		public CardEventType EventType
		{
			get
			{
				return eventType;
			}
		}


		/// <summary>
		/// Event instances.
		/// </summary>

		private static CardEvent insert = new CardEvent(CardEventType.Insert);
		/// <summary>
		/// These are the only instances this class creates, so Insert and Remove can be compared by
		/// reference.
		/// </summary>
		private static CardEvent remove = new CardEvent(CardEventType.Remove);
	}
}
