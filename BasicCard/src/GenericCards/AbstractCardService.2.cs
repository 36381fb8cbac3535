using System;
using System.Threading;
using BasicCard.Framework;
using BasicCard.Terminals;
using BasicCard.Logging;

namespace BasicCard.GenericCards

{

    /// <summary>
    /// Abstract Card service. This is the base class for a card service, which implements the
    /// interface ICardService for card objects (representations of smart cards).
    /// 
    /// This class does not do any specific implementation for a card type, i.e. it is used exactly the
    /// same for contact and contactless cards and even jsr268 smart cards. The only thing you have to supply
    /// for servicing a card is a ICardSelector instance, which wraps the method to select the right card with the
    /// SelectCard message in your ICardService(Factory), but implements the access to all this specific message to the card
    /// implementing the service methods(usually a subclass of this base class).
    /// </summary>
    [CLSCompliant(true)]
    public class AbstractCardService : MarshalByRefObject, ICardService, IDisposable
    {
        protected bool doesNeedExclusiveConnection = true;
        protected ICardConnection connection;
        protected ICardSelector selector;
        protected Atr atr;

        /// <summary>
        /// internal flag to check initialisation
        /// </summary>
        private bool isInit;

        /// <summary>
        /// Card event listener handling card removals.
        /// </summary>
        private CardEventHandler listener;

        /// <summary>
        /// flag if a card is still present
        /// </summary>
        private bool cardAvailable = true;

        /// <summary>
        /// Constructor. No initialisation is possible without a connection which
        /// is provided in the Init factory method. Subclasses do their initialisation
        /// immediately when the constructor is called, using the "Init" command.
        /// </summary>

        public AbstractCardService()
        {
            this.isInit = false;

            this.listener = new CardEventHandler(OnCardEvent);
            // Registering with the shared observer in the constructor keeps this object reachable
            // until Dispose removes the handler, so the finalizer will not run before then.
            CardReaderObserver.Instance.AddCardEventHandler(listener);
        }

        /// <summary>
        /// Destructor
        /// </summary>

        ~AbstractCardService()
        {
            // Dispose can run twice, once by hand and once from the finalizer, because nothing
            // records that it already ran.
            Dispose();
        }

        /// <summary>
        /// OnCardEvent method. This is invoked always when a card event occurs. This method
        /// does not need to be overridden.
        /// </summary>
        /// <param name="sender"> who sent the event, may be an CardReaderObserver or a subclass</param>
        /// <param name="e"> event information </param>

        protected virtual void OnCardEvent(object sender, CardEvent e)
        {
            ICardReader sourceReader;
            if(typeof(ICardReader).IsInstanceOfType(sender)) {
                sourceReader = (ICardReader) sender;
            }
            else {
                sourceReader = null;
            }

            // The check on cardAvailable ensures that removal is handled once, even when the
            // platform sends repeated removal events.
            if (connection != null && sourceReader == connection.CardReader && e.EventType == CardEvent.CardEventType.CardRemoved && cardAvailable)
            {
                // this should not happen, because the observer removes
                // the terminal change event if a card is removed. But we
                // need to check, if the card is still present before invoking,
                // since some Linuxes send us card removal events anyway.

                OnCardRemoved();
            }
        }

        /// <summary>
        /// Set card selector. This is the way to specify how a ICard is found
        /// </summary>
        ///
        /// <param name="selector">Selector</param>
        protected virtual void SetCardSelector(ICardSelector selector)
        {
            this.selector = selector;
        }

        protected virtual void Lock()
        {
            // Only shared connections need the reader lock; an exclusive connection already
            // belongs to this service.
            if (connection.Shared)
            {
                if (connection.Locked)
                {
                    // another application instance already has locked
                    // the reader

                    throw new CommsException(StatusWord.swAlreadyLocked);
                }
                else
                {
                    // lock connection

                    connection.Lock();
                }
            }
        }

        protected virtual void Unlock()
        {
            if (connection.Locked)
            {
                connection.Unlock();
            }
        }

        /// <summary>
        /// Invoked when the card is removed physically from the terminal. In this method no data read/write must take place
        /// any longer.
        /// </summary>

        protected virtual void OnCardRemoved()
        {
            // After this, Dispose skips the card reset but still disconnects.
            cardAvailable = false;
        }

        /// <summary>
        /// Returns true, if the card is currently available and has not
        /// been removed from the terminal. This is monitored by a CardEventHandler.
        /// No checks on the card are done, and if hardware limitations prevent
        /// from using card events, then this method will always return true...
        /// </summary>
        public virtual bool IsCardAvailable
        {
            get
            {
                return cardAvailable;
            }
        }

        /// <summary>
        /// Get method for card selector.
        /// </summary>
        public virtual ICardSelector CardSelector
        {
            get
            {
                return selector;
            }
        }

        // ICardService methods

        /// <summary>
        /// Init method: This is the method to create an instance of a card service. This
        /// method may only be called once and initializes the instance of the card service.
        /// </summary>
        ///
        /// <param name="conn">connection to the card</param>
        /// <exception cref="InvalidOperationException">if this card service has been initialized already</exception>
        /// <exception cref="CommsException">if no connection or an unsuitable connection is given</exception>

        public virtual void Init(ICardConnection conn)
        {
            if (isInit)
            {
                // must not initialte twice
                throw new System.InvalidOperationException("CardService must not be initialized twice!");
            }

            // Services that need exclusivity refuse shared connections up front instead of failing
            // later on a command.
            if ((conn == null) || (NeedExclusiveConnection && conn.Shared))
            {
                throw new CommsException(StatusWord.swInvalidConnection);
            }

            this.connection = conn;

            // init complete

            this.isInit = true;
        }

        /// <summary>
        /// Returns true, when this card service really has an reader locked exclusively
        /// </summary>
        public virtual bool IsExclusive
        {
            get
            {
                return !connection.Shared || connection.Locked;
            }
        }

        /// <summary>
        /// Dispose this service. The service will be disconnected from the card and any
        /// transient resources copied to persistent data storage. The service thus can no
        /// longer be used.
        /// </summary>
        public virtual void Dispose()
        {
            CardReaderObserver observer = CardReaderObserver.Instance;
            // remove ourselves from observer objects

            observer.RemoveCardEventHandler(listener);
            // The service unregisters before anything else, so it gets no further card events
            // while it is tearing down.
            observer.RemoveService(this);

            if (! isInit)
            {
                // if we were not initialized, we must not disconnect, thus

                return;
            }

            // reset card

            if (IsExclusive)
            {
                if (cardAvailable)
                {
                    try
                    {
                        connection.Reset();
                    }
                    catch (CommsException resetException)
                    {
                        // Failures to reset or disconnect are logged but not thrown, so disposal
                        // always reaches the disconnect step.
                        BasicCardLogger.Instance.LogException(this.GetType().Name, "Release", resetException);
                    }
                }
            }

            // disconnect

            try
            {
                connection.Dispose(false);
            }
            catch (CommsException disposeException)
            {
               BasicCardLogger.Instance.LogException(this.GetType().Name, "Release", disposeException);
            }
        }

        /// <summary>
        /// Returns true if this service needs an exclusive connect. This is true for contact
        /// cards and simply needs to be specified in the subclass constructor by setting
        /// the instance variable "doesNeedExclusiveConnection" to true.
        /// </summary>
        public virtual bool NeedExclusiveConnection
        {
            get
            {
                return doesNeedExclusiveConnection;
            }
        }
	}
}
