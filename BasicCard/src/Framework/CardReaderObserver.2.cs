using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using BasicCard.GenericCards;
using BasicCard.Logging;
using BasicCard.Terminals;

namespace BasicCard.Framework
{
    /// <summary>
    /// The CardReaderObserver encapsulates the process of continously observing a CardReader object.
    /// Whenever a card is inserted or removed, the CardReaderObserver informs it's CardEventHandlers by throwing CardEvents.
    /// The Observer is also part of the logic the connection to abstract cardservices.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Observer")]
    [CLSCompliant(true)]
    public class CardReaderObserver : MarshalByRefObject
    {
        private ObserverState observerState = ObserverState.Stopped;
        /// <summary>
        /// Gets the state of this cardreaderobserver.
        /// </summary>
        public virtual ObserverState ObserverState
        {
            get { return observerState; }
        }
        internal ICardReader[] readers = null;
        internal bool readersSet = false;
        internal ArrayList threadgroup = null;
        internal ArrayList listeners = null;
        internal ArrayList waitfor = null;
        // Readers that can be connected in shared mode
        internal ArrayList readersCanBeShared = new ArrayList();
        // Readers that can be connected in exclusive mode
        internal ArrayList readersCanBeExclusive = new ArrayList();
        /// <summary>
        /// Both settings are read once, when the class is first used; later changes to the
        /// properties do not reach a running observer unless these fields are written directly.
        /// </summary>
        internal static TimeSpan interval = Properties.Instance.CardPollingInterval;
        internal static bool idle = Properties.Instance.CardPollingIdle;
        // CardService lifetime management
        internal ArrayList servicesInUse = new ArrayList();

        /// <summary>
        /// Created eagerly by the type initializer, so every caller shares this one instance and
        /// its lock.
        /// </summary>
        private static CardReaderObserver observer = new CardReaderObserver();

        /// <summary>
        /// Gets the single instance of the card reader observer.
        /// </summary>
        public static CardReaderObserver Instance
        {
            get { return observer; }
        }

        #region Construction and Destruction

        /// <summary>
        /// Private so that Instance stays the only instance; the reader lists stay null until Start
        /// or ObservableReaders assigns them.
        /// </summary>
        private CardReaderObserver()
        {
            listeners = new ArrayList();
            waitfor = new ArrayList();
        }

        bool autoShutdown = false;
        /// <summary>
        /// The finalizer is called when all static references are lost.
        /// </summary>
        ~CardReaderObserver()
        {
            // Only Start(true) arms this; Stop clears it so a stopped observer is not interrupted
            // a second time.
            if (autoShutdown)
            {
                observerState = ObserverState.Stopped;
                // Iterates a copy because the thread list may still be touched by other threads
                // while the finalizer runs.
                IEnumerable l = (IEnumerable)threadgroup.Clone();
                foreach (ObserverThread t in l)
                {
                    t.Thread.Interrupt();
                }
            }
        }

        #endregion

        #region Public Observer methods

        /// <summary>
        /// Sets the <see cref="CardReaderObserver"/> readers.
        /// </summary>
        public ICardReader[] ObservableReaders
        {
            set
            {
                lock (this)
                {
                    // Readers are read only by Start, so a change while running would not take
                    // effect; the state check makes that an error.
                    if (observerState != ObserverState.Stopped)
                        throw new InvalidOperationException("Invalid state, you must set ObservableReaders before starting the observer.");

                    readers = value;
                    // A null value makes Start fall back to all readers known to
                    // CardReaderManager.
                    readersSet = (null != value);
                }
            }
        }

        /// <summary>
        /// Starts the <see cref="CardReaderObserver"/>.
        /// Satisfies the FSA. Separates the public interface from the internal workings.
        /// </summary>
        public void Start()
        {
            Start(true);
        }

        /// <summary>
        /// The Start method allows to specify if the CardReaderObserver is terminated when the instance of the
        /// observer is destroyed by the Garbage Collector.
        /// </summary>
        public void Start(bool autoShutdown)
        {
            lock (this)
            {
                if (observerState != ObserverState.Stopped)
                    throw new InvalidOperationException("Invalid observer state");

                // Availability lists are rebuilt from scratch by the status-change events of the
                // new threads; stale entries from a previous run would offer readers whose card is
                // gone.
                lock (readersCanBeShared)
                {
                    readersCanBeShared.Clear();
                }
                lock (readersCanBeExclusive)
                {
                    readersCanBeExclusive.Clear();
                }

                if (!readersSet)
                {
                    // Taken fresh on each Start unless ObservableReaders was set, so readers
                    // attached between runs are picked up.
                    readers = CardReaderManager.Readers;
                }

                threadgroup = new ArrayList();
                // Must be Started before the threads run, since each thread's loop exits at once
                // when the state is anything else.
                observerState = ObserverState.Started;
                for (int i = 0; i < readers.Length; i++)
                {
                    // The constructor registers the thread in threadgroup and starts it, so the
                    // returned object need not be kept.
                    new ObserverThread(this, readers[i]);
                }
            }
            // Set outside the lock and after the threads start; a finalizer running in between
            // would still see the previous value.
            this.autoShutdown = autoShutdown;
        }

        /// <summary>
        /// The Stop method stops the oberver.
        /// Anyway the cards in the CardReaders stay in the state the observer left them. 
        /// That means if there is a card selected it is
        /// still selected. In case of having cards connected in exclusive mode, those clients must first release the
        /// connection before the card could be disconnected.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (ObserverState.Stopped == observerState)
                    throw new InvalidOperationException("Invalid observer state");
                // Set before interrupting, because a thread treats an interrupt as a stop request
                // only when the state is already Stopped.
                observerState = ObserverState.Stopped;

                IEnumerable l = (IEnumerable)threadgroup.Clone();
                foreach (ObserverThread t in l)
                {
                    // Wakes threads from Sleep or from Monitor.Wait while suspended, so they stop
                    // without waiting out the polling interval.
                    t.Thread.Interrupt();
                }

                autoShutdown = false;
            }

            // Delete all unused cardservices
            lock (servicesInUse)
            {
                // Disposes a copy because a service's Dispose is expected to call RemoveService,
                // which removes from this same list.
                IEnumerable enumer = servicesInUse.Clone() as IEnumerable;
                foreach (ICardService service in enumer)
                    service.Dispose();
                // Clear covers services whose Dispose does not call RemoveService.
                servicesInUse.Clear();
            }
        }

        /// <summary>
        /// Suspends (pauses) the card reader observation. This procedure may be useful when many card events
        /// are thrown, the client is overloaded, or temporary no need to throw card events exists. <br/>
        /// Has no effect with regard to time synchronization.
        /// </summary>
        public void Suspend()
        {
            lock (this)
            {
                if (ObserverState.Started != observerState)
                    throw new InvalidOperationException("Invalid observer state");
                else
                    observerState = ObserverState.Suspended;
            }
        }

        /// <summary>
        /// Resumes the suspended <see cref="CardReaderObserver"/> (observation). <br/>
        /// Has no effect with regard to time synchronization.
        /// </summary>
        public void Resume()
        {
            lock (this)
            {
                if (ObserverState.Suspended != observerState)
                    throw new InvalidOperationException("Invalid observer state");
                else
                {
                    observerState = ObserverState.Started;
                    // PulseAll, not Pulse, because every reader thread may be waiting on this
                    // object.
                    Monitor.PulseAll(this);
                }
            }
        }

        /// <summary>
        /// Adds a CardEventHandler to the card reader observer and is thus registered to
        /// handle CardEvents, that are thrown from the <see cref="CardReaderObserver"/> object. <br/>
        /// <para>Cave: If no adequate handling of the in these events included data is applying the client may be slowed down significantly.
        /// Another problem that may arise is, if the events are thrown faster than the CardEvents can be dispatched. Normally events need
        /// to be thrown in a sequential way. But in a few use cases parallelism of CardEvents is accepted. For example, when public transport
        /// systems send their events to a backend, where the spent time is rated as more important than the sequence of the events. Thus the
        /// dispatcher must dynamically and deletaged start a new thread, or a use case were a singlethreaded event processing lead to an
        /// unexpected slowdown the clients performance.
        /// </para>
        /// </summary>
        /// <param name="handler">The specified CardEventHandler that adds to the <see cref="CardReaderObserver"/>.</param>
        public void AddCardEventHandler(CardEventHandler handler)
        {
            lock (listeners)
            {
                // A duplicate handler is ignored, so each handler receives each event at most
                // once.
                if (!listeners.Contains(handler))
                    listeners.Add(handler);
            }
        }

        /// <summary>
        /// Removes a CardEventHandler from the card reader observer and is thus not further
        /// registered to handle CardEvents, that are thrown from the <see cref="CardReaderObserver"/> object. <br/>
        /// <para>Cave: The process of handling events is rather time-consuming and slows down the clients performance.
        /// Thus check which CardEventHandlers are no longer needed and unregister them.
        /// </para>
        /// </summary>
        /// <param name="handler">The specified CardEventHandler that is removed from the <see cref="CardReaderObserver"/>.</param>
        public void RemoveCardEventHandler(CardEventHandler handler)
        {
            lock (listeners)
            {
                if (listeners.Contains(handler))
                    listeners.Remove(handler);
            }
        }
        #endregion

        #region card service management

        /// <summary>
        /// Removes a card service from the internal list to save memory.
        /// Only the dispose method of the service should call this method.
        /// </summary>
        /// <param name="service">The service to remove</param>
        public void RemoveService (ICardService service)
        {
            // An unknown service is ignored, since ArrayList.Remove does nothing when the item is
            // missing.
            lock(servicesInUse)
                servicesInUse.Remove(service);                
        }

        #endregion

        #region card management

        /// <summary>
        /// This method tries to connect a card with the specified cardselector in the specified
        /// way to the cardreader(s). If no cardreader could connect the card the function will
        /// wait. If specified the function will wait until the timeout has elapsed and will
        /// return with a null value.
        /// </summary>
        /// <param name="selector">Specifies the characteristics of the card to be connected.</param>
        /// <param name="timeout">Specifies how long the function waits for a card insertion. A timeout of
        /// -1 handles an infinite timeout.</param>
        /// <param name="shared">Specifies if the connection to the card should be in shared or exclusive mode.</param>
        /// <param name="readersToSearch">Specifies the cardreader(s) to observe for inserted cards. If null
        /// all cardreaders registered at the CardReaderManager are searched.</param>
        /// <returns>The ICardConnection object or null</returns>
        public ICardConnection WaitForCard(ICardSelector selector, TimeSpan timeout, bool shared, ICardReader[] readersToSearch)
        {
            // Registered before waiting so that OnCardEvent can hand it readers that become
            // available during the wait.
            WaitForCardClass waitForCardObj = new WaitForCardClass(selector, shared, readersToSearch, this);
            lock (waitfor)
            {
                waitfor.Add(waitForCardObj);
            }
            ICardConnection connection = waitForCardObj.WaitCard(timeout);

            // Removed whether a connection, a timeout or an interrupt ended the wait, so later
            // events do not connect a card for a caller who is gone.
            lock (waitfor)
                waitfor.Remove(waitForCardObj);

            return connection;
        }

        /// <summary>
        /// This method tries to connect a card with the specified cardselector in the specified
        /// way to the cardreader(s). If no cardreader could connect the card the function will
        /// wait. If specified the function will wait until the timeout has elapsed and will
        /// return with a null value.
        /// </summary>
        /// <param name="selector">Specifies the characteristics of the card to be connected.</param>
        /// <param name="timeout">Specifies how long the function waits for a card insertion. A timeout of
        /// -1 handles an infinite timeout.</param>
        /// <param name="shared">Specifies if the connection to the card should be in shared or exclusive mode.</param>
        /// <returns>The ICardConnection object or null</returns>
        public ICardConnection WaitForCard(ICardSelector selector, TimeSpan timeout, bool shared)
        {
            return WaitForCard(selector, timeout, shared, null);
        }

        /// <summary>
        /// Observes the cardreaders for insertion of cards that the specified CardService serves.
        /// If a matching card is found the card is connected and passed to the service.
        /// Calling this method blocks the calling thread until a card is/was inserted or the
        /// specified timeout has passed.
        /// </summary>
        /// <param name="cardservice">The CardService that wants to use a Card.</param>
        /// <param name="timeout">Specifies how long the function waits for a card insertion. A timeout of
        /// -1 handles an infinite timeout.</param>
        /// <param name="readersToSearch">An array of CArdReaders where this method should waits for a card insertion.
        /// Is null, if all CardReaders should be used.</param>
        /// <returns>The ICardService or null if the specified timeout has been elapsed</returns>
        public ICardService WaitForCardService(ICardService cardservice, TimeSpan timeout, ICardReader[] readersToSearch)
        {
            // A service that needs an exclusive connection asks for non-shared mode.
            ICardConnection conn = WaitForCard(cardservice.CardSelector, timeout, !cardservice.NeedExclusiveConnection, readersToSearch);
            if (null == conn)
                return null;
            try
            {
                // The service is tracked for disposal by Stop only after Init succeeds; if Init
                // fails with CommsException, null is returned and the open connection is not
                // released here.
                cardservice.Init(conn);
                lock (servicesInUse)
                    servicesInUse.Add(cardservice);
                return cardservice;
            }
            catch (CommsException e)
            {
                BasicCardLogger.Instance.LogException(this.GetType().Name, "WaitForCardService", e);
                return null;
            }
        }

        /// <summary>
        /// Observes the cardreaders for insertion of cards that the specified CardService serves.
        /// If a matching card is found the card is connected and passed to the service.
        /// Calling this method blocks the calling thread until a card is/was inserted or the
        /// specified timeout has passed.
        /// </summary>
        /// <param name="cardservice">The CardService that wants to use a Card.</param>
        /// <param name="timeout">Specifies how long the function waits for a card insertion. A timeout of
        /// -1 handles an infinite timeout.</param>
        /// <returns>The ICardService or null if the specified timeout has been elapsed</returns>
        public ICardService WaitForCardService(ICardService cardservice, TimeSpan timeout)
        {
            return WaitForCardService(cardservice, timeout, null);
        }

        /// <summary>
        /// Interrupts all waitForCard invocations whose selector matches the specified selector.
        /// </summary>
        /// <param name="selector">Specifies the selector object to match with. If null is passed
        /// logically true is returned.</param>
        public void InterruptWaitForCard(ICardSelector selector)
        {
            lock (waitfor)
            {
                IEnumerable l2 = waitfor.Clone() as IEnumerable;
                foreach (WaitForCardClass waitforcard in l2)
                {
                    // Reference equality: only waits started with this same selector object are
                    // interrupted, and null interrupts all waits.
                    if ((null == selector) || (selector == waitforcard.Selector))
                        waitforcard.Interrupt();
                }
            }
        }
        #endregion

        private void OnCardEvent(CardEvent cardEvent, ICardReader reader)
        {
            try
            {
                // Reading the reader name may fail; that failure is logged and does not stop the
                // event from being delivered.
                BasicCardLogger.Instance.Log(BasicCardLogLevel.Info, "Event {0} from reader {1}", cardEvent.EventName, reader.Name);
            }
            catch (CardReaderException e)
            {
                BasicCardLogger.Instance.LogException(this.GetType().Name, "OnCardEvent", e);
            }

            ArrayList listenerscopy;
            lock (listeners)
            {
                // Handlers run while the listener lock is held, so a handler that adds or removes
                // handlers on another thread blocks that thread until all handlers have returned.
                listenerscopy = (ArrayList)listeners.Clone();

                foreach (CardEventHandler handler in listenerscopy)
                {
                    try
                    {
                        // Each handler is isolated: an exception is logged and the remaining
                        // handlers still run.
                        handler.Invoke(reader, cardEvent);
                    }
                    catch (Exception e)
                    {
                        BasicCardLogger.Instance.LogException(this.GetType().Name, "OnCardEvent", e);
                    }
                }
            }

            if (cardEvent.EventType == CardEventType.StatusChange)
            {
                bool threadtowake = false;
                CardReaderStatusChangeEvent scevent = (CardReaderStatusChangeEvent)cardEvent;
                CardReaderStatus oldstat = scevent.OldStatus;
                CardReaderStatus newstat = scevent.NewStatus;
                // Availability lists change only on transitions, so the same reader is added once
                // per change to available.
                if (oldstat.CardAvailableShared != newstat.CardAvailableShared)
                {
                    // Card insert in (non-)shared connection mode available
                    lock (readersCanBeShared)
                    {
                        if (newstat.CardAvailableShared)
                        {
                            readersCanBeShared.Add(reader);
                            // Waiting callers are woken only when a reader becomes available; a
                            // reader that becomes unavailable needs no new connection attempt.
                            threadtowake = true;
                        }
                        else
                            readersCanBeShared.Remove(reader);
                    }
                }

                if (oldstat.CardAvailableExclusive != newstat.CardAvailableExclusive)
                {
                    // Card insert in (non-)exclusive connection mode available
                    lock (readersCanBeExclusive)
                    {
                        if (newstat.CardAvailableExclusive)
                        {
                            readersCanBeExclusive.Add(reader);
                            threadtowake = true;
                        }
                        else
                            readersCanBeExclusive.Remove(reader);
                    }
                }

                if (threadtowake)
                {
                    // Copied under the waitfor lock, so a wait that is added or removed at the
                    // same moment is not missed.
                    lock (waitfor)
                    {
                        IEnumerable l = waitfor.Clone() as IEnumerable;
                        foreach (WaitForCardClass waitforcard in l)
                            waitforcard.Check(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Used to observe one <see cref="CardReaderObserver"/>.
        /// </summary>
        private class ObserverThread
        {
            private CardReaderObserver outer;

            Thread thread;
            public Thread Thread
            {
                get { return thread; }
            }
            ICardReader reader;

            public ObserverThread(CardReaderObserver outer, ICardReader reader)
            {
                this.outer = outer;
                this.reader = reader;
                outer.threadgroup.Add(this);
                thread = new Thread(new ThreadStart(Run));
                // Background, so these polling threads do not keep the process alive.
                thread.IsBackground = true;
                thread.Start();
            }

            private void Run()
            {
                string readername = "";
                try
                {
                    readername = reader.Name;
                    thread.Name = "ObserverThread - " + readername;
                    BasicCardLogger.Instance.Log(BasicCardLogLevel.Info, "Observing card reader \"{0}\"", readername);
#region use the Status synchronous polling mechanism
                    CardReaderStatus curStat = new CardReaderStatus();
                    CardReaderStatus newStat = new CardReaderStatus();
                    bool oldIdleState = false;
                    bool noEventThrow = false;
                    int tries = 0;
                    while (ObserverState.Started == outer.observerState)
                    {
                        // Checked each cycle, so a change to the idle setting adjusts thread
                        // priority without a restart.
                        if (oldIdleState != CardReaderObserver.idle)
                        {
                            if (CardReaderObserver.idle)
                                thread.Priority = ThreadPriority.BelowNormal;
                            else
                                thread.Priority = ThreadPriority.Normal;
                            oldIdleState = CardReaderObserver.idle;
                        }
                        try
                        {
                            lock (outer)
                            {
                                // If the observer is suspended, the thread waits here until Resume
                                // pulses it or Stop interrupts it.
                                if (ObserverState.Suspended == outer.observerState)
                                    Monitor.Wait(outer);
                            }

                            // After a busy status the previous poll is skipped once, so no event
                            // is raised from a status read that failed.
                            if (!noEventThrow)
                            {
                                // The previous status is copied into curStat before newStat is
                                // refreshed, so the event compares two separate snapshots.
                                curStat.Assign(newStat);
                                newStat.Assign(reader.Status);

                                if (!newStat.Equals(curStat))
                                {
                                    // The status-change event goes out before Insert or Remove, so
                                    // availability lists are already updated when insertion
                                    // listeners run.
                                    outer.OnCardEvent(new CardReaderStatusChangeEvent(curStat, newStat), reader);

                                    if (curStat.CardInReader != newStat.CardInReader)
                                    {
                                        bool intended = newStat.CardInReader;
                                        outer.OnCardEvent((intended) ? CardEvent.Insert : CardEvent.Remove, reader);
                                    }
                                }
                            }
                            noEventThrow = false;

                            Thread.Sleep(CardReaderObserver.interval);
                            // Reset only after a full successful cycle, so only consecutive
                            // failures count toward the limit.
                            tries = 0;
                        }
                        catch (CommsException e)
                        {
                            // A busy reader does not count as an error; the next cycle repeats the
                            // read without raising events.
                            if (e.SW1SW2 == StatusWord.swPcscReaderBusy)
                                noEventThrow = true;
                            else if (++tries > 10) // exit on to many consecutive errors
                                throw e;
                        }
                        catch (ThreadInterruptedException)
                        {
                            // An interrupt that was not a Stop only ends the current sleep, and
                            // polling goes on.
                            if (outer.observerState == ObserverState.Stopped)
                                break;
                        }
                        catch (ThreadAbortException)
                        {
                            BasicCardLogger.Instance.Log(BasicCardLogLevel.Finer, "Aborting observer thread for reader \"{0}\"", readername);
                            break;
                        }
                    }
#endregion
                }
                catch (Exception e)
                {
                    BasicCardLogger.Instance.LogException(this.GetType().Name, "Run", e);
                }
                finally
                {
                    BasicCardLogger.Instance.Log(BasicCardLogLevel.Info, "Stop observing card reader \"{0}\"", readername);
                }
            }
        }

        private class WaitForCardClass
        {
            private ICardSelector selector;
            private ICardConnection conn;
            private bool shared;
            private ICardReader[] readersToSearch;
            private CardReaderObserver outer;
            private bool interrupted = false;
            private bool finished = false;

            public WaitForCardClass(ICardSelector selector, bool shared, ICardReader[] readersToSearch, CardReaderObserver outer)
            {
                this.selector = selector;
                conn = null;
                this.shared = shared;
                this.readersToSearch = readersToSearch;
                this.outer = outer;
            }

            private bool IsReaderAccepted(ICardReader rdr)
            {
                // Null means every reader is accepted; the list is compared by reference.
                if (null != readersToSearch)
                {
                    IEnumerable enumer = readersToSearch.Clone() as IEnumerable;
                    foreach (ICardReader r in enumer)
                    {
                        if (rdr == r)
                            return true;
                    }
                    // Not found, so reader is not accepted
                    return false;
                }
                return true;
            }

            private bool IsShareModePossible(bool shareMode, ICardReader rdr)
            {
                CardReaderStatus status;
                try
                {
                    status = rdr.Status;
                }
                catch (CommsException e)
                {
                    BasicCardLogger.Instance.LogException(this.GetType().Name, "IsShareModePossible", e);
                    // A status read failure counts as not possible, so this reader is skipped and
                    // the wait goes on.
                    return false;
                }

                return (shareMode) ? status.CardAvailableShared : status.CardAvailableExclusive;
            }

            // List that contains just the available readers of the requested share mode
            public ICardConnection WaitCard(TimeSpan timeout)
            {
                ArrayList readers;
                if (shared)
                    readers = outer.readersCanBeShared;
                else
                    readers = outer.readersCanBeExclusive;
                
                // Previously the ArrayList iterator was used (instead of a copy)
                // but since ArrayList is not synchronized an exception was thrown when returning
                // a connection in exclusive mode (this leads to a remove operation in readersCanBeExclusive)
                // see in OnCardEvent()
                // A solution would be to make the ArrayList readersCanBe* synchronized wrappers
                // but this might lead to lock contention.
                lock (outer.waitfor)
                {
                    IEnumerable enumer = readers.Clone() as IEnumerable;
                    foreach (ICardReader rdr in enumer)
                    {
                        // Checked twice: the reader must allow the caller's mode and also the
                        // selector's own mode; a selector that cannot share therefore needs
                        // exclusive availability.
                        if (IsReaderAccepted(rdr) && IsShareModePossible(shared, rdr) && selector.WantThisCard(rdr) && IsShareModePossible(selector.CanShare, rdr))
                        {
                            try
                            {
                                // Shared only when both caller and selector allow it; otherwise
                                // exclusive.
                                conn = rdr.Connect(selector.CanShare && shared);
                                return conn;
                            }
                            catch (CommsException e)
                            {
                                BasicCardLogger.Instance.LogException(this.GetType().Name, "WaitCard", e);
                            }
                        }
                    }
                }

                // Only readers that become available after the scan above can end this wait early;
                // the scan is not repeated after waking.
                lock (this)
                {
                    try
                    {

                        // MaxValue and any negative span, including -1 ms, mean wait without
                        // limit.
                        if (null == conn && !interrupted)
                        {
                            if (timeout == TimeSpan.MaxValue || timeout.Ticks < 0)
                                Monitor.Wait(this, -1);
                            else
                                Monitor.Wait(this, timeout);
                        }
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    {
                    }
                    finished = true;
                }
                // Null when the wait timed out or was interrupted, unless Check connected a card
                // in the meantime.
                return conn;
            }

            internal bool Check(ICardReader rdr)
            {
                lock (this)
                {
                    // Runs under this wait's own lock, so it cannot interleave with the
                    // Monitor.Wait in WaitCard.
                    if (!finished && null == conn && IsReaderAccepted(rdr) && IsShareModePossible(shared, rdr) && selector.WantThisCard(rdr) && IsShareModePossible(selector.CanShare, rdr))
                    {
                        try
                        {
                            conn = rdr.Connect(selector.CanShare && shared);
                            // Pulse rather than PulseAll because only the thread running WaitCard
                            // waits on this object.
                            Monitor.Pulse(this);
                            return true;
                        }
                        catch (CommsException e)
                        {
                            BasicCardLogger.Instance.LogException(this.GetType().Name, "Check", e);
                        }
                    }
                }
                return false;
            }

            public void Interrupt()
            {
                // Ends the wait without a connection unless Check already set one.
                lock (this)
                {
                    interrupted = true;
                    Monitor.PulseAll(this);
                }
            }


            public ICardSelector Selector
            {
                get { return selector; }
            }
        }
    }
}
