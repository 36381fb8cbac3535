/*
 * Delivers accepted cards as events. When the base class reports a card, the request connects to
 * it, updates its open and finished counts, and raises CardAvailableEvent, sent through
 * EventContext when that context needs invocation. The CardAvailableEventArgs built there is
 * returned as the base class token, so the later CardRemoveEvent reuses the same connection. An
 * open request count of -1 means no limit. A positive count goes down by one for each card raised
 * to handlers, and the request cancels itself when the count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;

using BasicCard.GenericCards;
using BasicCard.Logging;
using BasicCard.Terminals;

namespace BasicCard.Framework
{
	/// <summary>
	/// Provides an in-thread event-based card service with which the application is notified about an incoming card.
	/// </summary>
	[CLSCompliant(true)]
	public class CardRequestForEvents : CardRequestBase
	{
		// Invoke context received from a CardReaderEventProvider instance.
		private ISynchronizeInvoke eventContext;
		// Controls the number of event raises.
		private int openRequestCount = -1;
		// Counts the requests raised so far in this event-based request.
		private int finishedRequestCount;
		// Event handlers passed from this request instance.
		private List<EventHandler<CardAvailableEventArgs>> cardAvailableEvents = new List<EventHandler<CardAvailableEventArgs>>();
		// Event handlers passed from this request instance.
		private List<EventHandler<CardRemoveEventArgs>> cardRemoveEvents = new List<EventHandler<CardRemoveEventArgs>>();




		/// <summary>
		/// Initializes a new instance of this class with no specific state and default options set.
		/// </summary>
		public CardRequestForEvents()
		{
		}




		/// <summary>
		/// Initializes a new CardRequestForEvents instance with the specified parameters. The selector's
		/// Share property and the request's Shared property are automatically set to the same value.
		/// </summary>
		/// <param name="selector">The ICardSelector instance to receive upon notification.</param>
		public CardRequestForEvents(ICardSelector selector)
		{
			// A null selector keeps the defaults: no selector and shared mode on.
			if(selector != null)
			{
				CardSelector = selector;
				Shared = selector.CanShare;
			}
		}



		/// <summary>
		/// Initializes a new CardRequestForEvents instance with default options set and no selector.
		/// Uses the specified service instance to accomplish further card serving.
		/// </summary>
		/// <param name="service">The service instance to be used with externally requested cards.</param>
		public CardRequestForEvents(ICardService service)
			: this(service == null ? null : service.CardSelector)
		{
		}



		/// <summary>
		/// Gets/sets the total number of requests to be raised with CardAvailableEvents. If set to zero after
		/// the first request has been raised, the current request is being canceled.
		/// (implements IRequest.OpenRequestCount)
		/// </summary>
		public int OpenRequestCount
		{
			get
			{
				lock(sync)
				{
					return openRequestCount;
				}
			}
			set
			{
				lock(sync)
				{
					// Client code should not attempt changing the open request count for this request
					// when it has already been canceled.
					if(Canceled && value != 0)
						throw new InvalidOperationException("Request already canceled.");

					// Setting a nonzero value on a canceled request throws. Zero is still accepted
					// and calls Cancel, which returns early if the request is already canceled.
					// Cancel is called while sync is held, and the base Cancel takes the same lock
					// again on this thread.
					openRequestCount = value;

					if(value == 0)
						Cancel();
				}
			}
		}



		/// <summary>
		/// Gets the number of requests which have already been raised via CardAvailableEvents.
		/// (implements IRequest.FinishedRequestCount)
		/// </summary>
		public int FinishedRequestCount
		{
			get
			{
				lock(sync)
				{
					return finishedRequestCount;
				}
			}
		}



		/// <summary>
		/// Can be used to control events pushed from another thread context.
		/// (implements IRequest.EventContext)
		/// </summary>
		public ISynchronizeInvoke EventContext
		{
			get
			{
				lock(sync)
				{
					return eventContext;
				}
			}
			set
			{
				lock(sync)
				{
					eventContext = value;
				}
			}
		}



		/// <summary>
		/// Occurs when a card is available for use.
		/// </summary>
		public event EventHandler<CardAvailableEventArgs> CardAvailableEvent
		{
			add
			{
				lock(sync)
				{
					cardAvailableEvents.Add(value);
				}
			}
			remove
			{
				lock(sync)
				{
					cardAvailableEvents.Remove(value);
				}
			}
		}



		/// <summary>
		/// Occurs when a previously found card has been removed.
		/// </summary>
		public event EventHandler<CardRemoveEventArgs> CardRemoveEvent
		{
			add
			{
				lock(sync)
				{
					cardRemoveEvents.Add(value);
				}
			}
			remove
			{
				lock(sync)
				{
					cardRemoveEvents.Remove(value);
				}
			}
		}



		/// <summary>
		/// Raises the CardAvailableEvent available event after trying to establish a connection
		/// to the specified card reader. Thread-safe.
		/// </summary>
		/// <param name="rdr">The card reader to connect to.</param>
		/// <param name="sharedConn">True if the card connection is to be established in shared mode; false otherwise.</param>
		/// <returns>The event arguments (so that they can be used for the event that comes later).</returns>
		private CardAvailableEventArgs RaiseAvailableEvents(ICardReader rdr, bool sharedConn)
		{
			EventHandler<CardAvailableEventArgs>[] temp;
			ISynchronizeInvoke ctx;
			ICardConnection conn = null;
			Exception exc = null;

			lock(sync)
			{
				temp = cardAvailableEvents.ToArray();
				ctx = eventContext;

				// With no handlers, nothing is connected and no count changes. The null result
				// becomes the reader's token in Check.
				if(temp.Length == 0)
					return null;

				// Connect runs under the lock. A failure is not rethrown here but passed to the
				// handlers through the args' exception property.
				try
				{
					// Try connecting now.
					conn = rdr.Connect(sharedConn);
				}
				catch(Exception ex)
				{
					exc = ex;
				}

				// Decrement number of open requests in our card service
				if(openRequestCount != -1)
				{
					// Example: an OpenRequestCount of 1 drops to 0 here, and the request is
					// canceled before its handlers run, so this last card is still delivered.
					// Clamping to 0 keeps the count from going negative. The finished count rises
					// even when Connect failed, and it stops at int.MaxValue.
					if(--openRequestCount <= 0)
					{
						openRequestCount = 0;
						Cancel();
					}
				}
				// Increment number of successful requests
				if(finishedRequestCount < int.MaxValue)
					finishedRequestCount++;
			}

			// One args object is shared by all handlers and is returned as the token that
			// RaiseRemoveEvents later receives.
			CardAvailableEventArgs eventArgs = new CardAvailableEventArgs(this, rdr, conn, exc, Observer);

			// Use the eventContext object to communicate with the calling thread.
			// Use Invoke instead of BeginInvoke to be able to check the result.
			foreach(EventHandler<CardAvailableEventArgs> eh in temp)
			{
				try
				{
					// Invoke blocks until the handler has run on the context thread. An exception
					// from one handler is logged and the others still run.
					if(ctx != null && ctx.InvokeRequired)
						ctx.Invoke(eh, new object[] { this, eventArgs });
					else
						eh(this, eventArgs);
				}
				catch(Exception ex)
				{
					BasicCardLogger.Instance.LogException("CardRequestForEvents", "RaiseAvailableEvents", ex);
				}
			}

			return eventArgs;
		}



		/// <summary>
		/// Raises the CardRemovedEvent available event. Thread-safe.
		/// </summary>
		/// <param name="rdr">The card reader from which the card has been removed.</param>
		private void RaiseRemoveEvents(ICardReader rdr, CardAvailableEventArgs availArgs)
		{
			EventHandler<CardRemoveEventArgs>[] temp;
			ISynchronizeInvoke ctx;
			CardRemoveEventArgs removeArgs;

			lock(sync)
			{
				// availArgs is null when no availability handlers existed at the time, and then no
				// removal event is raised either.
				temp = cardRemoveEvents.ToArray();
				ctx = eventContext;

				// If no event handler is registered what's the sense in such computations?
				if(availArgs == null || temp.Length == 0)
					return;
			}

			// The removal args carry the connection opened when the card became available, which
			// is null if Connect failed.
			removeArgs = new CardRemoveEventArgs(this, rdr, availArgs.Connection);

			// Use the eventContext object to communicate with the calling thread.
			// Use Invoke instead of BeginInvoke to be able to check the result.
			foreach(EventHandler<CardRemoveEventArgs> eh in temp)
			{
				try
				{
					if(ctx != null && ctx.InvokeRequired)
						ctx.Invoke(eh, new object[] { this, removeArgs });
					else
						eh(this, removeArgs);
				}
				catch(Exception ex)
				{
					BasicCardLogger.Instance.LogException("CardRequestForEvents", "RaiseRemoveEvents", ex);
				}
			}
		}



		/// <summary>
		/// Implements CardRequestBase.ReportCard.
		/// </summary>
		protected override object ReportCard(ICardReader rdr, bool shareMode)
		{
			return RaiseAvailableEvents(rdr, shareMode);
		}



		/// <summary>
		/// Overrides CardRequestBase.ReportCardRemoved.
		/// </summary>
		/// <param name="rdr">The card reader that caused this event.</param>
		/// <param name="token">The token that has been returned by the ReportCard() method
		/// when this card has been established.</param>
		protected override void ReportCardRemoved(ICardReader rdr, object token)
		{
			// Raise the event.
			RaiseRemoveEvents(rdr, (CardAvailableEventArgs) token);

			// Call base class method.
			base.ReportCardRemoved(rdr, token);
		}
	}
}
