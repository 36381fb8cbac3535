/*
 * Runs one background polling thread per observed card reader, and each thread compares the
 * reader's status with its previous poll and reports differences through OnCardEvent. OnCardEvent
 * passes each event to the registered listeners. It drops events for readers outside a listener's
 * filter and, for selector-filtered listeners, any card the selector did not accept at insertion.
 * Status changes also keep two lists of readers whose card is available for shared or exclusive
 * use, and pending card requests are checked again against the reader that changed. Start must
 * come before Stop, Suspend and Resume, and ObservableReaders can only be set before Start.
 * Services handed out through InitService are tracked so that Stop can dispose them.
 */
namespace BasicCard.Framework {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading;

    using BasicCard.GenericCards;
    using BasicCard.Logging;
    using BasicCard.Terminals;

    /// <summary>
    /// Represents a new class (completed: Card.Observer) and simplifies the programming process
    /// for creating cardapplications in general.
    /// Card.Observer is implemented as a single instance class.  To get the instance use Card.Observer.Instance.
    /// This class has two important tasks. First it automatically detects inserted readers (as ICardReader)
    /// and insertions and removals.
    /// The state of the reader observer is represented by the ObserverState property.
    /// The program must call the Start method to start running the CardReaderObserver.
    /// The program must call the Shutdown method after the program has finished using the reader observer.
    ///
    /// Events: If a card is inserted or removed from the card reader the event handler
    /// will be invoked. To receive this event the application registers the callback delegate
    /// using AddCardEventHandler.
    /// The application should use AddCardEventHandler / RemoveCardEventHandler to add or remove card
    /// event callbacks.
    /// </summary>
    [CLSCompliant(true)]
    public class CardReaderObserver : System.MarshalByRefObject {
        /// <summary>
        /// Read once when the type is initialised; every observer thread sleeps this long between
        /// two status polls.
        /// </summary>
        internal static TimeSpan interval = Properties.Instance.CardPollingInterval;
        /// <summary>
        /// Observer threads check this flag at the top of every poll loop and switch to BelowNormal
        /// priority while it is true and back to Normal when it becomes false.
        /// </summary>
        internal static bool idle = Properties.Instance.CardPollingIdle;
        /// <summary>
        /// Created eagerly during static initialisation; with the private constructor, Instance is
        /// the only way to reach an observer.
        /// </summary>
        private static CardReaderObserver observer = new CardReaderObserver();
        /// <summary>
        /// Readers whose observer thread has ended; ReaderObserverStoped adds them, a restarted
        /// thread removes them, and UpdateReaderList launches a new thread for any current reader
        /// found here; guarded by lock(this).
        /// </summary>
        private List<ICardReader> disabledReaders = new List<ICardReader>();
        
        /// <summary>
        /// Replaced with a new list on each Start; Stop and the finalizer interrupt every thread in
        /// it, including threads that have already ended.
        /// </summary>
        private List<ObserverThread> threadgroup;
        /// <summary>
        /// Written under lock(this) but read by the observer threads in their loop condition
        /// without a lock; Stop also interrupts the threads so they see the change promptly.
        /// </summary>
        internal ObserverState observerState = ObserverState.Inactive;
        private List<EventListener> listeners = new List<EventListener>();
        /// <summary>
        /// For each reader, the selectors whose WantThisCard accepted the card on its Insert event;
        /// later events reach a selector-filtered listener only if its selector is listed here, and
        /// the entry is dropped on Remove; readers are matched by identity.
        /// </summary>
        private Dictionary<ICardReader,List<ICardSelector>> listenersSelectedCards = new
            Dictionary<ICardReader,List<ICardSelector>>(new RefEqualsComparer<ICardReader>());
        /// <summary>
        /// Readers being observed, taken from ObservableReaders or from CardReaderManager.Readers
        /// at Start; UpdateReaderList only ever adds to it.
        /// </summary>
        private ICardReader[] readers;
        /// <summary>
        /// True only when ObservableReaders received a non-null array, in which case Start keeps
        /// that array instead of querying CardReaderManager.
        /// </summary>
        private bool readersSet = false;
        /// <summary>
        /// Maps each service in use to the reader of the connection it was initialised with, keyed
        /// by identity; guarded by lock(servicesInUse) together with servicesInUse.
        /// </summary>
        private Dictionary<ICardService,ICardReader> readersOfServices = new
            Dictionary<ICardService,ICardReader>(new RefEqualsComparer<ICardService>());
        /// <summary>
        /// Requests still waiting for a card; guarded by lock(cardRequests), which also guards
        /// cardRequestsForRemove.
        /// </summary>
        private List<CardRequestBase> cardRequests = new List<CardRequestBase>();
        /// <summary>
        /// Requests taken out of cardRequests with keepForRemove set; they no longer get Check
        /// calls but still get CheckRemove when a card is removed.
        /// </summary>
        private List<CardRequestBase> cardRequestsForRemove = new List<CardRequestBase>();
        /// <summary>
        /// Readers whose last status reported CardAvailableShared, kept up to date from
        /// StatusChange events; RequestCard checks a new sharing request against these at once.
        /// </summary>
        private List<ICardReader> readersCanBeShared = new List<ICardReader>();
        /// <summary>
        /// Same as readersCanBeShared, but for CardAvailableExclusive; used for requests that
        /// cannot share.
        /// </summary>
        private List<ICardReader> readersCanBeExclusive = new List<ICardReader>();
        /// <summary>
        /// Every service registered through AddToServicesInUse; Stop disposes all of them and
        /// empties the list.
        /// </summary>
        private List<ICardService> servicesInUse = new List<ICardService>();
        /// <summary>
        /// Providers told by RemoveService whenever a service is removed; guarded by
        /// lock(eventProviders).
        /// </summary>
        private List<CardReaderEventProvider> eventProviders =
            new List<CardReaderEventProvider>();

        /// <summary>
        /// Set by Start; while true the finalizer stops the observer threads, and Stop clears it so
        /// that this is not repeated.
        /// </summary>
        private bool autoShutdown = false;

        private CardReaderObserver() {
        }
        /// <summary>
        /// When autoShutdown is set, marks the observer Stopped and interrupts every thread so that
        /// each poll loop ends and runs its final removal events.
        /// </summary>
        ~CardReaderObserver() {
            if (autoShutdown) {
                observerState = ObserverState.Stopped;
                // Iterates over a copy of the thread list.
                ObserverThread[] threads = threadgroup.ToArray();
                foreach (ObserverThread oth in threads) {
                    oth.Thread.Interrupt();
                }
            }
        }

        /// <summary>
        /// Getter: gives back the observer state.
        /// </summary>
        virtual public ObserverState ObserverState {
            get {
                return observerState;
            }
        }
        /// <summary>
        /// For single instance mode call mustn't be used as only Card.Observer.Instance should be used.
        /// </summary>
        public ICardReader[] ObservableReaders {
            // Only allowed while Inactive, because Start reads readers once to launch threads;
            // assigning null makes Start fall back to CardReaderManager.Readers.
            set {
                lock (this) {
                    if (observerState != ObserverState.Inactive) {
                        throw new InvalidOperationException("Invalid state, you " +
                                                            "must set ObservableReaders before" +
                                                            " starting the observer.");
                    }
                    readers = value;
                    readersSet = (null != value);
                }
            }
        }
        /// <summary>
        /// In single instance mode Card.Observer.Instance should be used to reference
        /// the observer.
        /// </summary>
        public static CardReaderObserver Instance {
            get {
                return observer;
            }
        }
        /// <summary>
        /// Starts the reader observers to Discover new readers and CardEvents.
        /// In single instance mode the observers will be stopped by the reader observer object itself.
        /// </summary>
        public void Start(){
            // Defaults to autoShutdown = true, so the finalizer stops the threads.
            Start(true);
        }

        /// <summary>
        /// Starts the reader observers to Discover new readers and CardEvents.
        /// </summary>
        /// <param name="autoShutdown">
        /// Sets a flag, if true, then the card observers will be stopped,
        /// if the reader observer object has gone out of scope. If false
        /// the application should call Shutdown before program exit.
        /// </param>
        public void Start(bool autoShutdown) {
            // Only an Inactive observer can start; Stop leaves the state Stopped, which this check
            // also rejects.
            lock (this) {
                if (observerState!=ObserverState.Inactive) {
                    throw new InvalidOperationException("Invalid observer state");
                }
                // The availability lists are emptied because each new thread starts from an empty
                // status, so its first poll of a reader that holds a card reports a change and
                // adds the reader again.
                lock (readersCanBeShared) {
                    readersCanBeShared.Clear();
                }
                lock (readersCanBeExclusive) {
                    readersCanBeExclusive.Clear();
                }
                if (!readersSet) {
                   this.readers=CardReaderManager.Readers;
                }
                
                // ObserverThread starts its thread in its constructor, so the state is set to
                // Started before the loop to keep each new thread's loop condition true.
                threadgroup =new List<ObserverThread>();
                observerState = ObserverState.Started;
                for (int i = 0; i < this.readers.Length; i++) {
                    LaunchObserverThread(readers[i]);
                }
            }
            // Stored after the lock is released; Stop resets it to false.
            this.autoShutdown = autoShutdown;
        }

        /// <summary>
        /// Constructing an ObserverThread starts polling at once; both callers hold lock(this),
        /// which also protects threadgroup.
        /// </summary>
        private void LaunchObserverThread(ICardReader r) {
            ObserverThread oth = new ObserverThread(this, r);
            threadgroup.Add(oth);
        }
        /// <summary>
        /// Only acts while Started or Suspended. Each reader now listed by CardReaderManager gets a
        /// new thread if it is not yet observed or if its earlier thread has stopped. For example,
        /// with observed readers [A, B], current readers [B, C] and B disabled, threads start for B
        /// and C and readers becomes [A, B, C]; A is kept even though it is no longer listed.
        /// </summary>
        internal void UpdateReaderList() {
            lock (this) {
                switch (observerState) {
                    case ObserverState.Started:
                    case ObserverState.Suspended:
                        ICardReader[] readersNow=CardReaderManager.Readers;
                        List<ICardReader> readerlist =
                            new List<ICardReader>(readers);
                        bool change=false;

                        // Contains here uses the readers' own equality, unlike the identity
                        // comparer used by the dictionaries.
                        foreach (ICardReader r in readersNow) {
                            bool isDisabled=disabledReaders.Contains(r);
                            bool alreadyHasThread=readerlist.Contains(r);
                            if (!alreadyHasThread || isDisabled) {
                                change=true;
                                LaunchObserverThread(r);
                                if (!alreadyHasThread) {
                                    readerlist.Add(r); 
                                }
                            }
                        }
                        // The array is replaced only if a thread was launched.
                        if(change)
                            readers=readerlist.ToArray();
                        break;

                }
            }
        }

        /// <summary>
        /// Called by an observer thread after its first successful status read; clears the reader's
        /// disabled mark and raises ReaderAdded, with listener callbacks running after lock(this)
        /// is released.
        /// </summary>
        private void ReaderObserverStarted(ICardReader r) {
            lock (this) {
                if (disabledReaders.Contains(r)) {
                    disabledReaders.Remove(r);
                }
            }
            OnCardEvent(CardEvent.ReaderAdded,
                        r
                );
        }
        /// <summary>
        /// Called from each observer thread's finally block; the disabled check ensures
        /// ReaderRemoved is raised once per stop even if this runs again for the same reader.
        /// </summary>
        private void ReaderObserverStoped(ICardReader r) {
            lock (this) {
              
                if (!disabledReaders.Contains(r)) {
                    disabledReaders.Add(r);
                    OnCardEvent(CardEvent.ReaderRemoved,
                                r
                        );
                }
            }
        }
        /// <summary>
        /// Stops the reader observers. 
        /// </summary>
        public void Stop() {
            // A Started or Suspended observer can be stopped. Interrupting wakes threads blocked
            // in Thread.Sleep or Monitor.Wait so that they see Stopped and leave their loops.
            lock (this) {
                if (ObserverState.Started != observerState && ObserverState.Suspended != observerState) {
                    throw new InvalidOperationException("Invalid observer state");
                }
                observerState = ObserverState.Stopped;

                ObserverThread[] threads = threadgroup.ToArray();
                foreach (ObserverThread oth in threads) {
                    oth.Thread.Interrupt();
                }
                autoShutdown = false;
            }
            // Disposal runs outside lock(this) on a copy of the list, so the loop still completes
            // if a Dispose removes its service through RemoveService, which takes this same lock
            // again on the same thread.
            lock (servicesInUse) {
                List<ICardService> removeArr = new List<ICardService>();
                removeArr.AddRange(servicesInUse);
                foreach (ICardService srv in removeArr) {
                    srv.Dispose();
                }
                servicesInUse.Clear();
            }
        }

        /// <summary>
        /// Suspends the reader observers.
        /// </summary>
        public void Suspend() {
            // Threads check the state only at the top of their poll loop, so each finishes its
            // current sleep before blocking in Monitor.Wait until Resume.
            lock (this) {
                if (ObserverState.Started != observerState) {
                    throw new InvalidOperationException("Invalid observer state");
                }
                observerState = ObserverState.Suspended;
            }
        }
        /// <summary>
        /// Resumes the reader observers.
        /// </summary>
        public void Resume() {
            // PulseAll releases every thread waiting in Monitor.Wait on this object; each wait is
            // a single if-check, so one pulse is enough to restart polling.
            lock (this) {
                if (ObserverState.Suspended != observerState) {
                    throw new InvalidOperationException("Invalid observer state");
                }
                observerState = ObserverState.Started;
                Monitor.PulseAll(this);
            }
        }
        /// <summary>
        /// Registers a delegate / callback method for card events received
        /// by the reader observers.   
        /// From the .Net documentation:
        /// In order to deliver event notification to the object that
        /// calls AddCallback, you must have the event on one
        /// thread and then call the callback from another thread.
        /// Because the callback mechanism uses remoting, this allows for
        /// multiple calls to your callback function as well. Therefore, it is up to
        /// you to handle the case where your event-handling function
        /// is called simultaneously from different threads, especially if
        /// you must write back that information to another thread.
        /// To deliver the events back to the main thread you can use the
        /// AddinvokeCardEventHandler mehtod.
        /// </summary>
        public void AddCardEventHandler(CardEventHandler handler) {
            // No marshalling, no card filter and no reader filter.
            AddCardEventHandler(handler, null, null, null);
        }
        /// <summary>
        /// Registers a delegate / callback method for card events received
        /// by the reader observers.
        /// From the .Net 3.5 Framework documentation:
        /// Rule of thumb: Use method  Control.Invoke if sending the request / information
        /// from the card observer thread.
        /// Use method  Control.BeginInvoke if sending the request / information from
        /// the main gui thread. 
        /// In Boths cases Control.InvokeRequired should be true.
        /// </summary>
        public void AddCardEventHandler(CardEventHandler handler, ISynchronizeInvoke invoke) {
            AddCardEventHandler(handler, invoke, null, null);
        }
        
        /// <summary>
        /// Registers a delegate / callback method for card events received
        /// by the reader observers with callback filtering on readers and cards.
        /// From the .Net 3.5 Framework documentation:
        /// Rule of thumb: Use method  Control.Invoke if sending the request / information
        /// from the card observer thread.
        /// Use method  Control.BeginInvoke if sending the request / information from
        /// the main gui thread.
        /// In Boths cases Control.InvokeRequired should be true.
        /// </summary>
        /// <param name="handler">
        /// Register the delegate / callback method for card events received
        /// by the reader observers.
        /// </param>
        /// <param name="invoke">
        /// If != null sends the card event back to the main thread using,
        /// in this case it should be object
        /// Use method  Control.Invoke if sending the request / information
        /// from the card observer thread.
        /// Use method  Control.BeginInvoke if sending the request / information from
        /// the main gui thread.
        /// In Boths cases Control.InvokeRequired should be true.
        /// </param>
        /// <param name="selector">
        /// If != null invokes the card callback method only if a card is selected,
        /// i.e. if this filter matches the card. If no filtering should appear null can be passed here.
        /// </param>
        /// <param name="readers">
        /// If != null allows card callbacks only for the given readers.
        /// The rest of the readers will be filtered.
        /// If no filtering should appear null can be passed here.
        /// </param>
        public void AddCardEventHandler(CardEventHandler handler, ISynchronizeInvoke invoke, ICardSelector selector, ICardReader[] readers) {
            // Handlers are matched by reference, so two separately created delegates for the same
            // method count as two registrations. A repeat registration of the same delegate
            // returns silently only if the stored invoke, selector and reader list are
            // reference-equal to the new arguments; otherwise it throws, so the handler must be
            // removed before it can be registered with other options.
            lock (listeners) {
                foreach (EventListener eli in listeners) {
                    if (Object.ReferenceEquals(eli.Handler, handler)) {
                        if (Object.ReferenceEquals(eli.Invoke, invoke) && Object.ReferenceEquals(eli.Readers, readers) && Object.ReferenceEquals(eli.Selector, selector)) {
                            return;
                        } else {
                            throw new Exception("Cannot add CardEventHandler again with diferrent parameters.");
                        }
                    }

                }
                EventListener listener = new EventListener(handler);
                listener.Invoke = invoke;
                // The array is copied into a new list, so later changes to the caller's array do
                // not change the filter; null means events from all readers.
                if (readers != null) {
                    listener.Readers = new List<ICardReader>();
                    listener.Readers.AddRange(readers);
                }
                listener.Selector = selector;
                listeners.Add(listener);
            }
        }
        /// <summary>
        /// Removes the callback / delegate used for card events received by the observers.
        /// </summary>
        /// <param name="handler">
        /// The callback / delegate used by AddCardCallback
        /// </param>
        public void RemoveCardEventHandler(CardEventHandler handler) {
            // Removes only the first registration whose delegate is the same object; an unknown
            // handler is ignored without error.
            lock (listeners) {
                EventListener toremove=null;
                foreach (EventListener el in listeners) {
                    if (Object.ReferenceEquals(el.Handler, handler)) {
                        toremove=el;
                        break;
                    }
                }
                if (toremove != null) {
                    listeners.Remove(toremove);
                }
            }
        }

        /// <summary>
        /// Raised from observer threads, so it can run on several threads at once. Listeners are
        /// called first. After that, Remove events release card selections and notify requests, and
        /// StatusChange events update the availability lists and check pending requests again.
        /// </summary>
        private void OnCardEvent(CardEvent cardEvent, ICardReader reader) {
            // A CardReaderException while logging, for example from reader.Name, is logged and
            // does not stop delivery of the event.
            try {
                BasicCardLogger.Instance.Log(BasicCardLogLevel.Info, "Event {0} from reader {1}", cardEvent.EventName, reader.Name);
            } catch (CardReaderException ex) {
                BasicCardLogger.Instance.LogException(GetType().Name, "OnCardEvent", ex);
            }
            // Listeners are copied under the lock and called outside it, so handlers can add or
            // remove listeners without changing this loop.
            EventListener[] tmplist;
            lock (listeners) {
                tmplist = listeners.ToArray();
            }
            foreach (EventListener el in tmplist) {
                try {
                    object rlocal = reader;
                    if (el.Readers != null && !el.Readers.Contains(reader)) {
                        // if we have readers in the delegate but not the one from the event
                        continue;
                    }

                    // On Insert, the selector decides whether it wants the card and is recorded if
                    // so; every other event type goes through only if this selector accepted the
                    // card in this reader earlier. Because a poll raises StatusChange before
                    // Insert, the status change that comes with an insertion is skipped by
                    // selector-filtered listeners, while later StatusChange and the final Remove
                    // are delivered.
                    if (el.Selector != null) {
                        if (cardEvent.EventType == CardEventType.Insert) {
                            // only invoke callback if selector matches
                            if (!el.Selector.WantThisCard(reader)) {
                                continue;
                            } else {
                                lock (listenersSelectedCards) {
                                    if (!listenersSelectedCards.ContainsKey(reader)) {
                                        listenersSelectedCards.Add(reader, new List<ICardSelector>());
                                    }
                                    listenersSelectedCards[reader].Add(el.Selector);
                                }
                            }
                        } else {
                            lock (listenersSelectedCards) {
                                if (!listenersSelectedCards.ContainsKey(reader) ||
                                    !listenersSelectedCards[reader].Contains(el.Selector)) {
                                    // skip if the selector didn't select this card on insertion
                                    continue;
                                }
                            }
                        }
                    }
                    // now we invoke the callback either in our thread or the passed synchronize instance
                    if (el.Invoke != null && el.Invoke.InvokeRequired) {
                        el.Invoke.Invoke(el.Handler, new object[2] { rlocal, cardEvent });
                    } else {
                        el.Handler(rlocal, cardEvent);
                    }
                } catch (Exception ex) {
                    BasicCardLogger.Instance.LogException(GetType().Name, "OnCardEvent", ex);
                }


            }
            // Selections for the reader are dropped only after listeners have received the Remove,
            // so selector-filtered listeners still see it. Both active and kept-for-remove
            // requests then get CheckRemove.
            if (cardEvent.EventType == CardEventType.Remove) {
                lock (listenersSelectedCards) {
                    if (listenersSelectedCards.ContainsKey(reader)) {
                        listenersSelectedCards.Remove(reader);
                    }
                }
                List<CardRequestBase> tmpreqlist=new List<CardRequestBase>();
                lock (cardRequests) {
                    tmpreqlist.AddRange(cardRequests);
                    tmpreqlist.AddRange(cardRequestsForRemove);
                }
                foreach (CardRequestBase req in tmpreqlist) {
                    req.CheckRemove(reader);
                }
                
            }
            // StatusChange events are expected to be CardReaderStatusChangeEvent instances, which
            // that class's constructor sets. A reader is added to a list only when its flag goes
            // from false to true, so it is listed once, and removed when the flag goes back.
            if (cardEvent.EventType == CardEventType.StatusChange) {
                bool haschanged = false;
                CardReaderStatusChangeEvent stchanged =
                    (CardReaderStatusChangeEvent)cardEvent;
                CardReaderStatus oldstat = stchanged.OldStatus;
                CardReaderStatus newstat = stchanged.NewStatus;

                if (oldstat.CardAvailableShared != newstat.CardAvailableShared) {
                    lock (readersCanBeShared) {
                        if (newstat.CardAvailableShared) {
                            readersCanBeShared.Add(reader);
                            haschanged = true;
                        } else {
                            readersCanBeShared.Remove(reader);
                        }
                    }
                }
                if (oldstat.CardAvailableExclusive != newstat.CardAvailableExclusive) {
                    lock (readersCanBeExclusive) {
                        if (newstat.CardAvailableExclusive) {
                            readersCanBeExclusive.Add(reader);
                            haschanged = true;
                        } else {
                            readersCanBeExclusive.Remove(reader);
                        }
                    }
                }
                // Pending requests are checked again only when this reader became available in
                // some mode, and only against this reader.
                if (haschanged) {
                    CardRequestBase[] lst;
                    lock (cardRequests) {
                        lst=cardRequests.ToArray();
                    }
                    foreach (CardRequestBase r in lst) {
                        r.Check(reader);
                    }                    
                }
            }
        }
        /// <summary>
        /// This method is only used by the CardService and should never be used
        /// by the application.
        /// </summary>
        /// <param name="service">
        /// The card service to remove.
        /// </param>
        public void RemoveService(ICardService service) {
            // The tracked lists are updated first; providers are then notified from a copy outside
            // any lock.
            lock (servicesInUse) {
                servicesInUse.Remove(service);
                readersOfServices.Remove(service);
            }

            CardReaderEventProvider[] tmparr;
            lock (eventProviders) {
                tmparr = eventProviders.ToArray();
            }
            foreach (CardReaderEventProvider u in tmparr) {
                u.ServiceDisposed(service);
            }
        }
     
        /// <summary>
        /// If a ressource like CardService or CardConnection is used with the
        /// card observer, the program should init the card service and
        /// let the vicecard observer inspect the card service object,
        /// for use in callbacks and monitoring or saving of the services in use.
        /// This is needed when using the Observer in multiple mode.
        /// This can eigher be done by using the InitService or
        /// by  calling service.Init(connection);
        /// and  Observer.AddToServicesInUse);
        /// </summary>
        /// <param name="service">
        /// The service (most likely a CardService) to initializie.
        /// </param>
        /// <param name="connection">
        /// The card connection to init the service with.
        /// </param>
        public void InitService(ICardService service, ICardConnection connection) {
            // If Init throws, the service is not recorded as in use.
            service.Init(connection);
            AddToServicesInUse(service, connection);
        }
        /// <summary>
        /// This method is only used by the CardService and should never be used
        /// by the application.
        /// </summary>
        /// <param name="service">CardService</param>
        internal void AddToServicesInUse(ICardService service, ICardConnection connection) {
            // A service already registered is ignored. Otherwise it is added, and the reader of
            // its connection is recorded for FindServiceReader.
            lock (servicesInUse) {
                if (servicesInUse.Contains(service)) {
                    return;
                }
                servicesInUse.Add(service);
                readersOfServices.Add(service, connection.CardReader);
            }
        }

        /// <summary>
        /// Returns null for a service that was never registered or has since been removed.
        /// </summary>
        internal ICardReader FindServiceReader(ICardService srv) {
            lock (servicesInUse) {
                if (readersOfServices.ContainsKey(srv)) {
                    return readersOfServices[srv];
                } else {
                    return null;
                }
            }
        }

        /// <summary>
        /// This method is only used by the CardService and not the application.
        /// </summary>
        /// <param name="cardservice">CardService</param>
        /// <param name="timeout">Timeout in miliseconds.</param>
        /// <returns>
        /// ICardService implementing the cardservice interface or null on timeout.
        /// </returns>
        public ICardService WaitForCardService
            (ICardService cardservice, TimeSpan timeout, ICardReader[] readersToSearch) {
            // Asks for a shared connection unless the service needs an exclusive one and blocks
            // for at most timeout. Returns null when no connection arrives or when a
            // CommsException occurs while the service is initialised; other exceptions propagate.
            ICardConnection conn = WaitForCard(cardservice.CardSelector,
                                           timeout, !cardservice.NeedExclusiveConnection,readersToSearch);
            if (conn != null) {
                try {
                    InitService(cardservice, conn);
                    return cardservice;
                } catch (CommsException ex) {
                    BasicCardLogger.Instance.LogException(GetType().Name, "WaitForCardService", ex);
                    return null;
                }
            } else {
                return null;
            }
        }
        /// <summary>
        /// This method is only used by the CardService and not the application.
        /// </summary>
        /// <param name="cardservice">Name:</param>
        /// <returns>ICardService implementing the cardservice interface.</returns>
        public ICardService WaitForCardService(ICardService cardservice, TimeSpan timeout) {
            return WaitForCardService(cardservice, timeout, null);
        }
        /// <summary>
        /// Registers for a card. This is a base class for the CardService itself and waiting
        /// for a card.
        /// </summary>
        /// <param name="request">CardRequestBase</param>
        public void RequestCard(CardRequestBase request) {
            // Cancelled requests are never registered. For the rest, registration and SetObserver
            // happen together under the request lock.
            if (!request.Canceled) {
                lock (cardRequests) {
                    request.SetObserver(this);
                    cardRequests.Add(request);
                }
            }
            // A card already in a reader does not trigger another status change, so new requests
            // are checked at once against readers currently available in the needed mode.
            // Suspended requests are registered but wait for the next status change.
            if (!request.Canceled && !request.Suspended) {
                ICardReader[] possibleReaders;
                if (request.CanShare) {
                    lock (readersCanBeShared) {
                        possibleReaders = readersCanBeShared.ToArray();
                    }
                } else {
                    lock (readersCanBeExclusive) {
                        possibleReaders = readersCanBeExclusive.ToArray();
                    }
                }
                foreach (ICardReader r in possibleReaders) {
                    request.Check(r);
                }
            }


        }

        /// <summary>
        /// Waits for a card synchronously
        /// </summary>
        /// <param name="selector"></param>
        /// <param name="timeout"></param>
        /// <param name="shared"></param>
        /// <returns></returns>
        public ICardConnection WaitForCard(ICardSelector selector, TimeSpan timeout, bool shared, ICardReader[] readersToSearch) {
            // Blocks the caller for at most timeout while the request is checked by RequestCard
            // and by later status changes. WaitForCardService treats a null Connection as no card
            // found.
            CardRequestForWait waitreq = new CardRequestForWait(selector);
            waitreq.Shared = shared;
            waitreq.MonitoredReaders = readersToSearch;
            RequestCard(waitreq);
            waitreq.Wait(timeout);
            return waitreq.Connection;
        }
        /// <summary>
        /// Waits for a card synchronously
        /// </summary>
        /// <param name="selector"></param>
        /// <param name="timeout"></param>
        /// <param name="shared"></param>
        /// <returns></returns>
        public ICardConnection WaitForCard(ICardSelector selector, TimeSpan timeout, bool shared) {
            return WaitForCard(selector, timeout, shared, null);
        }
        /// <summary>
        /// Interrupts the card requests and waiting to happen
        /// </summary>
        public void InterruptWaitForCard(ICardSelector selector) {
            // A null selector cancels every pending request; otherwise only requests whose
            // CardSelector is the same object. Cancel is called on a copy, outside the lock.
            CardRequestBase[] tmparr;
            lock (cardRequests) {
                tmparr = cardRequests.ToArray();
            }
            foreach (CardRequestBase r in tmparr) {
                if (selector == null || selector == r.CardSelector) {
                    r.Cancel();
                }
            }
        }

        internal void AddCardReaderEventProvider(CardReaderEventProvider prv) {
            lock (eventProviders) {
                eventProviders.Add(prv);
            }
        }

        internal void RemoveCardReaderEventProvider(CardReaderEventProvider prv) {
            lock (eventProviders) {
                eventProviders.Remove(prv);
            }
        }
        
        /// <summary>
        /// Unlike RequestCard, this neither calls SetObserver nor checks readers at once.
        /// </summary>
        internal void AddRequest(CardRequestBase request) {
            lock (cardRequests) {
                cardRequests.Add(request);
            }
        }
        /// <summary>
        /// With keepForRemove, the request moves from the active list to the kept list, at most
        /// once, so it still gets CheckRemove; without it, the request leaves both lists.
        /// </summary>
        internal void RemoveRequest(CardRequestBase request, bool keepForRemove) {
            lock (cardRequests) {
                cardRequests.Remove(request);
                if (keepForRemove && !(cardRequestsForRemove.Contains(request))) {
                    cardRequestsForRemove.Add(request);
                } else if(!keepForRemove) {
                    cardRequestsForRemove.Remove(request);

                }
            }
        }

        // ******************************************************************
        // THREAD STUFF
        // ******************************************************************

        private class ObserverThread {

            private CardReaderObserver outer;
            private Thread thread;
            private ICardReader reader;

            public Thread Thread {
                get { return this.thread; }
            }

            /**
             * Constructs a card observer on a particular card reader terminal
             * and starts observing it on a background thread.
             * @param reader The reader to observe.
             */

            public ObserverThread(CardReaderObserver outer, ICardReader reader) {
                // The thread starts as soon as it is constructed and is a background thread, so it
                // does not keep the process alive.
                this.outer = outer;
                this.reader = reader;
                this.thread = new Thread(this.Run);
                thread.IsBackground = true;
                this.thread.Start();
            }

            private void NotifyStatusChange(CardReaderStatus oldstat, CardReaderStatus newstat) {

            }

            /// <summary>
            /// Polls the reader every interval until the observer is Stopped or an unrecoverable
            /// error occurs. The finally block always reports the reader as stopped and raises
            /// events that move it back to an empty status.
            /// </summary>
            private void Run() {
                string readerName ="";
                // Both statuses start empty, so the first poll of a reader that holds a card
                // counts as a change.
                CardReaderStatus oldstat = new CardReaderStatus();
                CardReaderStatus newstat = new CardReaderStatus();

                try {
                    try {
                        // set up the initial status.
                        readerName = reader.Name;
                        thread.Name = "ObserverThread - " + readerName;

                        BasicCardLogger.Instance.Log(BasicCardLogLevel.Info, "Observing card reader \"{0}\"", readerName);
                        // Remembers the idle value last applied, so the thread priority is changed
                        // only when the flag flips.
                        bool wasIdle = false;
                        // Set when the reader was busy. The next pass then skips the poll, clears
                        // the flag and sleeps one interval, so a busy reader is retried after one
                        // interval.
                        bool changedbefore = false;
                        // True until the first successful status read, which is when
                        // ReaderObserverStarted raises ReaderAdded.
                        bool dontreset = true;
                        // Counts consecutive CommsExceptions other than busy or no reader; it is
                        // reset after each complete successful pass, and the eleventh failure in a
                        // row ends the thread.
                        int failedfetchcounter = 0;
                        // start waiting for status changes
                        while (ObserverState.Stopped != outer.observerState) {
                            if (wasIdle != idle) {
                                if (idle) {
                                    thread.Priority = ThreadPriority.BelowNormal;
                                } else {
                                    thread.Priority = ThreadPriority.Normal;
                                }
                                wasIdle = idle;
                            }

                            try {
                                // Monitor.Wait releases the observer lock while suspended and
                                // returns on Resume's PulseAll or throws on Interrupt.
                                lock (outer) {
                                    // check if state is Suspended
                                    if (ObserverState.Suspended == outer.observerState) {
                                        Monitor.Wait(outer);
                                    }
                                }

                                if (!changedbefore) {
                                    // Shifts the previous poll into oldstat and the fresh
                                    // reader.Status into newstat for comparison.
                                    oldstat.Assign(newstat);
                                    newstat.Assign(reader.Status);
                                    // if it's the first time the thread runs, the reader observer
                                    // wants to know this.
                                    if (dontreset) {
                                        dontreset = false;
                                        outer.ReaderObserverStarted(reader);
                                    }

                                    // Order matters. StatusChange is raised first and updates
                                    // availability and requests; Insert or Remove follows only if
                                    // CardInReader changed.
                                    if (!newstat.Equals(oldstat)) {
                                        outer.OnCardEvent(new
                                            CardReaderStatusChangeEvent(
                                            oldstat, newstat),
                                                reader
                                                );
                                        if (oldstat.CardInReader != newstat.CardInReader) {
                                            bool changeto = newstat.CardInReader;
                                            outer.OnCardEvent(changeto ? CardEvent.Insert : CardEvent.Remove,
                                                reader );
                                        }
                                    }
                                }

                               
                                changedbefore = false;

                                Thread.Sleep(interval);
                                // Reached only after a poll and a full sleep, so the failure
                                // counter counts only back-to-back failures.
                                failedfetchcounter = 0;
                            } catch (CommsException ex) {

                                // A busy reader is not an error, so the next poll is skipped. A
                                // missing reader, or more than 10 failures in a row, rethrows and
                                // ends the thread through the outer catch.
                                if (ex.SW1SW2 == StatusWord.swPcscReaderBusy) {
                                    // somebody is communicating with the reader so we can't get the status.
                                    changedbefore = true;

                                } else if (ex.SW1SW2 == StatusWord.swNoCardReader) {
                                    throw ex;

                                } else if (++failedfetchcounter > 10) {
                                    throw ex;
                                }
                            } catch (ThreadInterruptedException) {
                                // An interrupt that arrives while the observer is not Stopped just
                                // restarts the loop; one arriving while Stopped ends it.
                                if (ObserverState.Stopped != outer.observerState) {
                                    continue;
                                } else {
                                    break;
                                }
                            } catch (ThreadAbortException) {
                                // The runtime raises the abort again after this block, so the
                                // finally block still runs.
                                BasicCardLogger.Instance.Log(BasicCardLogLevel.Finer,
                                                "Aborting observer thread" +
                                                " for reader \"{0}\"", readerName);
                                break;
                            }

                        }
                    } catch (Exception ex) {
                        // Any other exception, including a rethrown CommsException, is logged here
                        // and ends polling.
                        BasicCardLogger.Instance.LogException(GetType().Name, "Run", ex);
                    }
                } finally {
                    // Marks the reader stopped first. It then compares a fresh empty status with
                    // the last polled status, kept in oldstat, and, if they differ, raises
                    // StatusChange and, when oldstat had a card, Remove. This removes the reader
                    // from the availability lists, drops its selections and sends CheckRemove to
                    // requests.
                    outer.ReaderObserverStoped(reader);
                    oldstat.Assign(newstat);
                    newstat = new CardReaderStatus();
                    if (!newstat.Equals(oldstat)) {
                        outer.OnCardEvent(new CardReaderStatusChangeEvent(
                            oldstat, newstat),
                                reader
                                );
                        if (oldstat.CardInReader) {
                            outer.OnCardEvent(
                            CardEvent.Remove, reader
                            );
                        }
                    }


                    BasicCardLogger.Instance.Log(BasicCardLogLevel.Info, "Stop observing card reader \"{0}\"", readerName);
                }
            }

        }
        /// <summary>
        /// Compares by identity so that dictionaries keyed by readers or services match only the
        /// same object, even if those types override Equals; hashing through GetHashCode stays
        /// consistent because the same object always gives the same hash.
        /// </summary>
        private class RefEqualsComparer<T>:IEqualityComparer<T> {
            public bool Equals(T x, T y) {
                return Object.ReferenceEquals(x, y);
            }

            public int GetHashCode(T obj) {
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// One registration. Readers set to null means no reader filter, Selector set to null means
        /// no card filter, and Invoke set to null means the handler is called on the observer
        /// thread.
        /// </summary>
        internal class EventListener {
            public CardEventHandler Handler;
            public ISynchronizeInvoke Invoke;
            public List<ICardReader> Readers;
            public ICardSelector Selector;
            public EventListener(CardEventHandler handler) {
                this.Handler = handler;
            }
        }
    }
}
