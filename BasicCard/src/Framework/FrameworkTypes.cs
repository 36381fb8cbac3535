using System;

using BasicCard.Terminals;

namespace BasicCard.Framework
{
	// basic interface to define a card selection
	/// <summary>
	/// Defines an Interface to be implemented by a Card Selector
	/// </summary>
	[CLSCompliant(true)]
	public interface ICardSelector
	{
		/// <summary>
		/// Determines whether the supplied reader is one for this Service
		/// </summary>
		/// <param name="reader">The reader instance</param>
		/// <returns>true or false</returns>
		bool WantThisCard(ICardReader reader);

		/// <summary>
		/// Determines whether the reader can be shared by this service
		/// </summary>
		bool CanShare { get; }

	}

	/// <summary>
	/// Defines a Delegate for Card Events, to be called by
	/// <see cref="CardReaderObserver" />.
	/// </summary>
	[CLSCompliant(true)]
	public delegate void CardEventHandler(object sender, CardEvent e);

	// Events for cards
	/// <summary>
	/// Defines Types of CardEvent that CardEventHandlers can deal with
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public enum CardEventType
	{
		/// <summary>
		/// Defines the event of a card having been removed from a reader
		/// </summary>
		Remove,

		/// <summary>
		/// Defines the event of a card having been (re) inserted in a reader
		/// </summary>
		Insert,

		/// <summary>
		/// Defines the event of a change of the reader status
		/// </summary>
		StatusChange,

		/// <summary>
		/// Defines the event of a reader having been newly added to the system
		/// </summary>
		ReaderAdded,

		/// <summary>
		/// Defines the event for a reader having been removed from the system
		/// </summary>
		ReaderRemoved,
	}

	/// <summary>
	/// Identifies Events specific to <see cref="BasicCard.GenericCards.ICardService" />
	/// </summary>
	public enum CardServiceEventType
	{
		/// <summary>
		/// Card is present and OK
		/// </summary>
		ServiceAvailable,

		/// <summary>
		/// Card is not present or not started
		/// </summary>
		ServiceUnavailable,

		/// <summary>
		/// Service is starting
		/// </summary>
		Starting,
	}

	#region CardReaderObserver
	/// <summary>
	/// States of the (normal) CardReaderObserver threaded operation
	/// </summary>
	public enum ObserverState
	{
		/// <summary>
		/// Defines that the observer never started
		/// </summary>
		Stopped = 0,
		/// <summary>
		/// The Observer has been started
		/// </summary>
		Started = 1,
		/// <summary>
		/// The observer is suspended
		/// </summary>
		Suspended = 2,
		/// <summary>
		/// The observer has not been started yet
		/// </summary>
		Inactive = 3,
	}
	#endregion

	#region Cancel request interface

	/// <summary>
	/// Interface for dealing with a cancellable I/O operation.
	/// </summary>
	[CLSCompliant(true)]
	public interface IRequest
	{
		/// <summary>
		/// Cancel the request
		/// </summary>
		void Cancel();

		/// <summary>
		/// Determine whether a request was canceled
		/// </summary>
		bool Canceled { get; }

		/// <summary>
		/// determine whether the operation is suspended
		/// or not.
		/// </summary>
		bool Suspended { get; set; }

	}
	#endregion

}
