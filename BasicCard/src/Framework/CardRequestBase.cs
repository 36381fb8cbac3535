/*
 * Holds the state shared by observer-driven card requests and decides, for each reader with a
 * card, whether the request takes that card. The observer calls Check when a card is present and
 * CheckRemove when it leaves. Check tests cancellation, suspension, the reader filter, the share
 * mode and the card selector, then calls the derived ReportCard outside the lock and stores its
 * token per reader in acceptedCards. CheckRemove clears any IgnoreCurrentCard suspension, passes
 * the stored token to ReportCardRemoved, and after cancellation asks the observer again to remove
 * the request. State is guarded by the protected sync object.
 */
using System;
using System.Collections.Generic;

using BasicCard.Logging;
using BasicCard.Terminals;

namespace BasicCard.Framework
{
	/// <summary>
	/// Base class for CardRequestForEvents and CardRequestForThread.
	/// </summary>
	[CLSCompliant(true)]
	public abstract class CardRequestBase : MarshalByRefObject, IRequest, IDisposable
	{
		private ICardSelector cardSelector;
		private bool suspended;
		private bool canceled;
		/// <summary>
		/// Shared mode is the default. CanShare can still turn it off through the selector.
		/// </summary>
		private bool shared = true;
		// List of readers to monitor. Null for all readers.
		private List<ICardReader> readers;
		// Readers to omit for the next card.
		private List<ICardReader> suspendedReaders = new List<ICardReader>();
		// Maps readers to request instances that have been notified of an incoming card.
		private Dictionary<ICardReader, object> acceptedCards = new Dictionary<ICardReader, object>();

		/// <summary>
		/// Arbitrary data provided to CardRequestForThread or CardRequestForEvents instances.
		/// </summary>
		private object tag;

		/// <summary>
		/// Null until SetObserver is called, and the Observer property then falls back to the
		/// singleton.
		/// </summary>
		private CardReaderObserver observer;


		// Synchronizes access to the internal state.
		protected object sync = new object();



		/// <summary>
		/// Notifies the owner of this request instance about an incoming card. This method
		/// is not the handler of an incoming card event, but notifies the originator of the
		/// notification.
		/// </summary>
		/// <param name="rdr">The reader that caused this availability notification.</param>
		/// <param name="shareMode">True, if a card connection has. to be established in shared mode.</param>
		/// <returns>A token for this notification. The token is to be stored with the reader
		/// and has to be passed back to ReportCardRemoved(), when the card is removed.</returns>
		protected abstract object ReportCard(ICardReader rdr, bool shareMode);



		/// <summary>
		/// Cancels the current card search request and frees resources associated with
		/// this request as soon as no card connection is referencing this object's
		/// CardService instance any longer. Afterwards, the underlying ICardService instance
		/// is disposed. This method does nothing if the request is already canceled.
		/// This method is reentrant-safe.
		/// (implements IRequest.Cancel())
		/// </summary>
		public virtual void Cancel()
		{
			// The flag is set once under the lock and the observer is called after the lock is
			// released. Later calls return early, so RemoveRequest(this, true) runs once per
			// request.
			lock(sync)
			{
				if(canceled)
					return;

				canceled = true;
			}

			// Tell the observer (singleton instance) to remove all references and terminate
			// open card connections.
			Observer.RemoveRequest(this, true);
		}



		/// <summary>
		/// Gets the value indicating whether this request has been canceled or not.
		/// (implements IRequest.Canceled)
		/// </summary>
		public bool Canceled
		{
			get
			{
				lock(sync)
				{
					return canceled;
				}
			}
		}



		/// <summary>
		/// Determines whether the service request is processed or suspended.
		/// (implements IRequest.Suspended)
		/// </summary>
		public bool Suspended
		{
			get
			{
				lock(sync)
				{
					return suspended;
				}
			}
			set
			{
				lock(sync)
				{
					suspended = value;
				}
			}
		}



		/// <summary>
		/// Restricts operation on a local group of card readers.
		/// (implements IRequest.MonitoredReaders)
		/// </summary>
		public ICardReader[] MonitoredReaders
		{
			get
			{
				lock(sync)
				{
					// Null stands for all readers. Both the getter and the setter copy the list,
					// so callers cannot change the stored filter afterwards.
					if(readers == null)
						return null;

					return readers.ToArray();
				}
			}
			set
			{
				lock(sync)
				{
					if(value == null)
						readers = null;
					else
						readers = new List<ICardReader>(value);
				}
			}
		}



		/// <summary>
		/// Can be used to customize this request.
		/// (implements IRequest.CardSelector)
		/// </summary>
		public ICardSelector CardSelector
		{
			get
			{
				lock(sync)
				{
					return cardSelector;
				}
			}
			set
			{
				lock(sync)
				{
					cardSelector = value;
				}
			}
		}



		/// <summary>
		/// Determines whether this request should allow incoming cards in shared mode or not.
		/// (implements IRequest.Shared)
		/// </summary>
		/// <remarks>If the card selector does not support sharing, sharing is also denied.</remarks>
		public bool Shared
		{
			get
			{
				lock(sync)
				{
					return shared;
				}
			}
			set
			{
				lock(sync)
				{
					shared = value;
				}
			}
		}



		/// <summary>
		/// This method ignores the card in the specified reader for the next time the
		/// user wants it. An event won't be raised for the next incoming card.
		/// This method is reentrant-safe.
		/// (implements IRequest.IgnoreCurrentCard())
		/// </summary>
		public void IgnoreCurrentCard(ICardReader rdr)
		{
			lock(sync)
			{
				// Nothing is recorded when the reader reports no card. A reader is added at most
				// once, and its entry lasts until CheckRemove runs for that reader.
				if(!rdr.Status.CardInReader)
					return;

				if(!suspendedReaders.Contains(rdr))
					suspendedReaders.Add(rdr);
			}
		}



		/// <summary>
		/// Identifies the current card search request.
		/// (implements IRequest.Tag)
		/// </summary>
		public object Tag
		{
			get
			{
				lock(sync)
				{
					return tag;
				}
			}
			set
			{
				lock(sync)
				{
					tag = value;
				}
			}
		}



		/// <summary>
		/// Checks whether this request is interested (or even accepts or not) in an incoming card
		/// from the specified reader.
		/// </summary>
		/// <param name="rdr">The reader to check this request against.</param>
		/// <returns>True if an incoming card from the specified rdr is approved by this
		/// request; false otherwise.</returns>
		private bool IsReaderAccepted(ICardReader rdr)
		{
			// We're accepting incoming events from all readers-to-monitor
			// or the reader that the user instructed to ignore the next
			// card and which, on the other hand, don't
			// have been notified yet about a card that is to be accepted.
			return (readers == null || readers.Contains(rdr)) &&
				!suspendedReaders.Contains(rdr) && !acceptedCards.ContainsKey(rdr);
		}



		/// <summary>
		/// Determines whether the access mode in the specified mode matches the status of the
		/// specified reader.
		/// </summary>
		/// <param name="shareMode">True = shared; false = exclusive.</param>
		/// <param name="rdr">The reader to be checked.</param>
		/// <returns>True, if the specified reader approves the desired connection mode; false
		/// otherwise.</returns>
		private bool IsShareModePossible(bool shareMode, ICardReader rdr)
		{
			CardReaderStatus status;

			try
			{
				// A CommsException while reading the status is logged and counts as the requested
				// mode being unavailable.
				status = rdr.Status;
			}
			catch(CommsException ex)
			{
				BasicCardLogger.Instance.LogException(this.GetType().Name, "IsShareModePossible", ex);
				return false;
			}

			if(shareMode)
				return status.CardAvailableShared;
			else
				return status.CardAvailableExclusive;
		}



		public bool CanShare
		{
			get
			{
				// Sharing needs both the request flag and the selector: shared true with a
				// selector whose CanShare is false gives false. This getter does not take sync,
				// but Check reads it while holding the lock.
				bool retVal = shared;
				if(cardSelector != null)
					retVal &= cardSelector.CanShare;

				return retVal;
			}
		}



		/// <summary>
		/// When overridden in a derived class, this method reports any card removal event.
		/// </summary>
		/// <param name="rdr">The card reader that caused this event.</param>
		/// <param name="token">The token that has been returned by the ReportCard() method
		/// when this card has been established.</param>
		protected virtual void ReportCardRemoved(ICardReader rdr, object token)
		{
		}



		protected CardReaderObserver Observer
		{
			get
			{
				// The field is read once, so the null test and the returned value refer to the
				// same reference even if SetObserver runs at the same time.
				CardReaderObserver temp = observer;
				if(temp == null)
					temp = CardReaderObserver.Instance;

				return temp;
			}
		}



		internal void SetObserver(CardReaderObserver observer)
		{
			this.observer = observer;
		}



		/// <summary>
		/// Method is called from the observer in case there's a card available.
		/// </summary>
		internal void Check(ICardReader rdr)
		{
			try
			{
				bool shareMode;
				bool doIt;
				object reportToken = null;

				lock(sync)
				{
					// A canceled or suspended request takes no card. Otherwise the reader must be
					// in the filter (or no filter is set), not suspended, and not already holding
					// a card reported here. The card must also be available in the chosen mode and
					// wanted by the selector, if one is set. The && operators short-circuit, so
					// the selector is asked last.
					if(canceled || suspended)
						return;

					shareMode = CanShare;
					doIt = IsReaderAccepted(rdr) && IsShareModePossible(shareMode, rdr) &&
						(cardSelector == null || cardSelector.WantThisCard(rdr));
				}

				// ReportCard is called outside the lock because the derived class raises its
				// events from it.
				if(doIt)
					reportToken = ReportCard(rdr, shareMode);

				// Save state for this reader so that we know when the reader can be released.
				lock(sync)
				{
					// The token, even a null one, marks the reader as taken. IsReaderAccepted then
					// refuses that reader until CheckRemove clears the entry. The lock is released
					// between the decision and this write.
					if(doIt)
						acceptedCards[rdr] = reportToken;
				}
			}
			catch(Exception ex)
			{
				// Errors are logged and not passed back to the observer.
				BasicCardLogger.Instance.LogException("CardRequestBase", "Check", ex);
			}
		}



		/// <summary>
		/// Method is called from the observer when a card has been removed from the specified reader.
		/// </summary>
		/// <param name="rdr"></param>
		internal void CheckRemove(ICardReader rdr)
		{
			try
			{
				bool cardWasInReader;
				object token = null;

				// Remove potential suspensions
				lock(sync)
				{
					// Any IgnoreCurrentCard suspension ends with the card's removal, whether or
					// not this request accepted the card.
					suspendedReaders.Remove(rdr);

					cardWasInReader = acceptedCards.ContainsKey(rdr);
					if(cardWasInReader)
					{
						// The token is taken out before ReportCardRemoved runs, so each accepted
						// card is reported removed once. If the request is already canceled,
						// RemoveRequest(this, false) is called while sync is still held.
						token = acceptedCards[rdr];
						acceptedCards.Remove(rdr);

						// The CardService instance is still alive just because there are
						// outstanding connections. After the last one has been released
						// we can finally dispose the underlying service.
						// This is safe to call, Observer.RemoveRequest() does sync access
						// to the requests list.
						if(canceled)
							Observer.RemoveRequest(this, false);
					}
				}
				// Report card removal only, if the card to report was accepted by this request.
				if(cardWasInReader)
					ReportCardRemoved(rdr, token);
			}
			catch(Exception ex)
			{
				BasicCardLogger.Instance.LogException("CardRequestBase", "CheckRemove", ex);
			}
		}



		public void Dispose()
		{
			// Disposing is the same as canceling.
			Cancel();
		}
	}
}
