/*
 * Binds a card service to one card connection, tracks whether the card is still present, and
 * releases the connection when disposed. Init must run once before Lock, Unlock or IsExclusive can
 * use the connection. When the reader has an observer, Init also registers the service and its
 * card event handler with it. A removal event from that reader clears the availability flag, and
 * Dispose then skips the card reset but still disposes the connection.
 */
using System;
using BasicCard;
using BasicCard.Framework;
using BasicCard.Logging;
using BasicCard.Terminals;

namespace BasicCard.GenericCards
{
	[CLSCompliant(true)]
	public class AbstractCardService : MarshalByRefObject, ICardService, IDisposable
	{
		 /// <summary>
		 /// Connection
		 /// </summary>
		 protected internal ICardConnection connection;
		 /// <summary>
		 /// Card Selector
		 /// </summary>
		 protected ICardSelector selector;
		 /// <summary>
		 /// ATR
		 /// </summary>
		 protected Atr atr;
		 private bool isInit;
		 private CardEventHandler listener;
		 private CardReaderObserver observer;

		 private bool disposed = false;
		 /// <summary>
		 /// Does this service need an exclusive communication with the card ?
		 /// </summary>
		 protected bool doesNeedExclusiveConnection = true;
		 /// <summary>
		 /// Starts true and is only cleared by OnCardRemoved, so after a removal Dispose no longer
		 /// resets the card.
		 /// </summary>
		 private bool cardAvailable = true;
		 /// <summary>
		 /// Guards only the disposed flag, so concurrent calls from the finalizer and an explicit
		 /// Dispose run the release steps once.
		 /// </summary>
		 private object disposeSync = new object();

		 /// <summary>
		 /// Default Constructor
		 /// </summary>
		 public AbstractCardService()
		 {
			 isInit = false;
			 listener = new CardEventHandler(OnCardEvent);
		 }

		 /// <summary>
		 /// Destructor
		 /// </summary>
		 ~AbstractCardService()
		 {
			 Dispose();
		 }

		 /// <summary>
		 /// Handle CardRemove event
		 /// </summary>
		 /// <param name="sender"> Sender</param>
		 /// <param name="e"> Card event to catch</param>
		 protected virtual void OnCardEvent(object sender, CardEvent e)
		 {
			ICardReader cardReader;
			if (typeof(ICardReader).IsInstanceOfType(sender))
				cardReader = (ICardReader) sender;
			else
				cardReader = null;
			// Only a Removed event from this connection's own reader, while the card is still
			// marked available, triggers OnCardRemoved. A sender that is not an ICardReader is
			// treated as null and ignored.
			if (connection != null && cardReader == connection.CardReader && e.EventType == CardEventType.Remove && cardAvailable)
				OnCardRemoved();
		 }

		 /// <summary>
		 /// Set the selector
		 /// </summary>
		 /// <param name="selector"> Card selector</param>
		 protected virtual void SetCardSelector(ICardSelector selector)
		 {
			this.selector = selector;
		 }

		 /// <summary> 
		 /// Sets CardService into exclusive more (if needed) 
		 /// </summary> 
		 protected virtual void Lock()
		 {
			// A non-shared connection is already exclusive, so only shared ones are locked. An
			// existing lock raises swAlreadyLocked instead of being taken again.
			if (connection.Shared) 
			{
			   if (connection.Locked) 
				   throw new CommsException(StatusWord.swAlreadyLocked);
			   connection.Lock();
			}
		 }
    
		 /// <summary> 
		 /// Removes CardService from exclusive mode (if needed) 
		 /// </summary> 
		 protected virtual void Unlock()
		 {
			if (connection.Locked) 
			   connection.Unlock();
		 }

		 /// <summary> 
		 /// Called when a card is removed. 
		 /// </summary> 
		 protected virtual void OnCardRemoved()
		 {
			cardAvailable = false;
		 }

		 /// <summary>
		 /// Attribute IsCardAvailable
		 /// </summary>
		 public virtual bool IsCardAvailable
		 {
			get { return cardAvailable; }
		 }

		 /// <summary>
		 /// Attribute CardSelector
		 /// </summary>
		 public virtual ICardSelector CardSelector
		 {
			get { return selector; }
		 }

		 /// <summary> 
		 /// Returns the observer for the current card reader. 
		 /// </summary> 
		 protected CardReaderObserver Observer 
		 {
			get { return observer; }
		 }

		 /// <summary>
		 /// Init the CardService with a ICardConnection 
		 /// </summary>
		 /// <param name="conn">Connection</param>
		 public virtual void Init(ICardConnection conn)
		 {
			if (isInit) 
				throw new InvalidOperationException("CardService must not be initialized twice!");

			// A null connection, or a shared one when exclusivity is required, is rejected before
			// any state changes, so Init can be retried.
			if (conn == null 
				|| (NeedExclusiveConnection && conn.Shared))
				throw new CommsException(StatusWord.swInvalidConnection);
       
			connection = conn; 
			observer = conn.CardReader.Observer;

			// Without an observer, no removal events arrive and IsCardAvailable stays true.
			if (observer != null)
			{
				observer.AddToServicesInUse(this, conn);
				observer.AddCardEventHandler(listener);
			}
			isInit = true;
		 }

		 /// <summary>
		 /// Attribute IsExclusive
		 /// </summary>
		 public virtual bool IsExclusive 
		 {
			// True for a non-shared connection or a shared one that is currently locked. Calling
			// this before Init dereferences a null connection.
			get { return !connection.Shared || connection.Locked; }
		 }

		 /// <summary>
		 /// Dispose method
		 /// From IDisposable
		 /// </summary>
		 public virtual void Dispose()
		 {
			lock (disposeSync) 
			{
				if (disposed) 
					return;
				disposed = true;
			}

			// Unregistration runs even if Init never completed. Without an observer, the shared
			// CardReaderObserver.Instance is used instead.
			if (observer != null)
			{
				observer.RemoveCardEventHandler(listener);
				observer.RemoveService(this);
			}
			else
			{
				CardReaderObserver.Instance.RemoveService(this);
			}

			if (!isInit) 
				return;
	
			// Reset failures are only logged, so the connection is still disposed afterwards.
			if (IsExclusive && cardAvailable) 
			{
				try 
				{
				   connection.Reset();
				}
				catch (Exception e) 
				{
				   BasicCardLogger.Instance.LogException(GetType().Name, "Release", e);
				}
			}
    
			try
			{
				connection.Dispose(false);
			}
			catch (Exception e)
			{
				BasicCardLogger.Instance.LogException(GetType().Name, "Release", e);
			}
		 }

		 /// <summary>
		 /// Attribute NeedExclusiveConnection
		 /// </summary>
		 public virtual bool NeedExclusiveConnection 
		 {
			get { return doesNeedExclusiveConnection; }
		 }
	}
}
