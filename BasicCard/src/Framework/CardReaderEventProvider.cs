/*
 * Connects a CardReaderObserver to application code through two events: CardEvent passes on the
 * observer's raw insert and remove notifications, and ServiceEvent announces card service objects.
 * The constructor registers this instance and InternalEventHandler with the observer.
 * RequestService then queues a ProviderRequest whose CardAvailableEvent builds a fresh service of
 * the requested type for each reported card, as long as a ServiceEvent handler exists, and offers
 * it to those handlers. A service that a handler consumes is kept with its reader in
 * cardEventsToMonitor until card removal or ServiceDisposed takes it out, and a ServiceUnavailable
 * event follows. The handler lists are guarded by syncObj, and handlers run on snapshots taken
 * outside that lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using BasicCard.GenericCards;
using BasicCard.Logging;
using BasicCard.Terminals;

namespace BasicCard.Framework
{
	/// <summary>
	/// Encapsulates the event model provided by this framework. 
	/// The applications can use the event model exposed by this class to access smart cards
	/// in an event-driven style.
	/// </summary>
	[CLSCompliant(true)]
	public class CardReaderEventProvider : IDisposable
	{
		/// <summary>
		/// Reused empty arrays for finding and calling a public parameterless constructor in
		/// CreateService.
		/// </summary>
		private static Type[] emptyTypeArray = new Type[] {};
		private static object[] emptyObjectArray = new object[] {};



		/// <summary>
		/// Holds information about a single request.
		/// </summary>
		private class RequestInfo
		{
			// Type of ICardService object requested by user.
			public Type srvType;
			// Request multiple instances or only one?
			public bool once;
			// Arbitrary state passed by user code since card events cannot
			// be directly associated with calls to the method to request
			// the services.
			public object state;
		}



		/// <summary>
		/// Pairs a service that a ServiceEvent handler consumed with the reader holding its card. A
		/// later card removal (matched by reader) or disposal (matched by service) can then find
		/// the entry by reference.
		/// </summary>
		private class MonitoredCardEventRef
		{
			public ICardService service;
			public ICardReader reader;
		}



		/// <summary>
		/// Derived class of CardRequestForEvents, used by CardReaderEventProvider.
		/// </summary>
		private class ProviderRequest : CardRequestForEvents
		{
			// The CardReaderEventProvider to which this request belongs.
			private CardReaderEventProvider provider;


			/// <summary>
			/// Initializes a new instance with the specified ICardService instance and
			/// the specified CardReaderEventProvider instance.
			/// </summary>
			/// <param name="service">Reference to the ICardService instance to control.</param>
			/// <param name="provider">Reference to the CardReaderEventProvider instance
			/// to notify upon cancellation of this request.</param>
			public ProviderRequest(ICardService service, CardReaderEventProvider provider) : base(service)
			{
				// Kept so that Cancel can take this request out of the provider's requests list
				// under the provider's own lock.
				this.provider = provider;
			}


			/// <summary>
			/// Cancels this request and notify the provider to unregister this request.
			/// This method can safely be called multiple times.
			/// Reentrant-safe.
			/// (implements IRequest.Cancel())
			/// </summary>
			public override void Cancel()
			{
				// Base cancellation runs first, then the provider stops tracking the request.
				// Removing a request the list no longer holds does nothing, so repeated calls
				// leave the list unchanged.
				base.Cancel();

				lock(provider.syncObj)
				{
					provider.requests.Remove(this);
				}
			}
		}



		/// <summary>
		/// Lets ServiceDisposed pass itself to ISynchronizeInvoke.Invoke, which takes a Delegate
		/// plus an argument array.
		/// </summary>
		private delegate void ServiceDisposedDelegate(ICardService service);




		/// <summary>
		/// Occurs when a card is inserted into or removed from one of the monitored readers.
		/// </summary>
		public event EventHandler<CardReaderEventArgs> CardEvent
		{
			add
			{
				// Subscribing after Dispose throws. The remove accessor has no such check, so
				// handlers can still be detached.
				if(disposed)
					throw new ObjectDisposedException(GetType().Name);

				lock(syncObj)
				{
					cardEvents.Add(value);
					// Starts the observer lazily on a subscription, and only if this instance has
					// not started it yet and the observer has never been started. If the observer is already
					// running, observerStarted stays false and the check repeats on the next
					// subscription. When the constructor got startReaderObserver false,
					// observerStarted is already true and this instance never starts the observer.
					if(!observerStarted)
					{
						if(Observer.ObserverState == ObserverState.Inactive)
						{
							observerStarted = true;
							Observer.Start(true);
						}
					}
				}
			}
			remove
			{
				lock(syncObj)
				{
					cardEvents.Remove(value);
				}
			}
		}


		/// <summary>
		/// Called in response to ProviderRequest.CardRemoveEvent.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void request_CardRemoveEvent(object sender, CardRemoveEventArgs e)
		{
			CardServiceEventArgs eventArgs = null;

			lock(syncObj)
			{
				MonitoredCardEventRef foundRef = null;

				// Inform user application of removed service
				foreach(MonitoredCardEventRef monRef in cardEventsToMonitor)
				{
					// Matches by reader reference and takes only the first entry, so one removal
					// raises at most one ServiceUnavailable event, even if several entries name
					// that reader.
					if(object.ReferenceEquals(monRef.reader, e.CardReader))
					{
						eventArgs = new CardServiceEventArgs(monRef.service, CardServiceEventType.ServiceUnavailable);
						foundRef = monRef;
						break;
					}
				}

				// When nothing matched, foundRef is null and Remove just returns false.
				cardEventsToMonitor.Remove(foundRef);
			}

			// The event is raised after the lock is released, so user handlers do not run while
			// syncObj is held.
			if(eventArgs != null)
				InvokeServiceEvents(eventArgs);
		}


		/// <summary>
		/// Called in response to ProviderRequest.CardAvailableEvent.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void request_CardAvailableEvent(object sender, CardAvailableEventArgs e)
		{
			// Holds the new service only until a handler takes it or it is disposed. The catch
			// block disposes it only while it is still non-null.
			ICardService bcs = null;

			try
			{
				// If an exception occured during card connect, pass it on to the
				// exception handling below.
				if(e.Exception != null)
					throw e.Exception;


				lock(syncObj)
				{
					// With no ServiceEvent handlers nothing could consume a service, so none is
					// created and the card is not marked as ignored for this request.
					if(serviceEvents.Count <= 0)
						return;
				}


				// RequestService set a RequestInfo as the Tag, so this cast holds for requests
				// made there.
				RequestInfo rqi = (RequestInfo) e.CardRequest.Tag;

				// Create service object, call user code and perform cleanup.
				bcs = CreateService(rqi.srvType);
				
				// AttachService is called before ServiceAvailable is raised, so handlers see a
				// service already attached to this card event.
				e.AttachService(bcs);

				// InvokeServiceEvents stops at the first handler that marks the service consumed,
				// so at most one handler keeps it.
				CardServiceEventArgs serviceEventArgs = new CardServiceEventArgs(bcs, CardServiceEventType.ServiceAvailable);
				InvokeServiceEvents(serviceEventArgs);

				// Cancel the underlying request for events, if requested by user code.
				if(serviceEventArgs.CancelServiceRequest == true)
					e.CardRequest.Cancel();

				// When the user has not consumed the ICardService reference, drop it
				if(!serviceEventArgs.ServiceConsumed)
				{
					// The service was not consumed. This request then skips the card in this
					// reader until it is removed, because CheckRemove clears the suspension. The
					// unused service is disposed.
					e.CardRequest.IgnoreCurrentCard(e.CardReader);
					bcs.Dispose();
					bcs = null;
				}
				else
				{
					MonitoredCardEventRef monRef = new MonitoredCardEventRef();
					monRef.service = bcs;
					// The reader is looked up from the service through the observer. Later removal
					// matching in request_CardRemoveEvent relies on this reference.
					monRef.reader = Observer.FindServiceReader(bcs);

					lock(syncObj)
					{
						cardEventsToMonitor.Add(monRef);
					}

					// The consuming handler now owns the service. Clearing bcs keeps the catch
					// block from disposing it.
					bcs = null;
				}
			}
			catch(Exception ex)
			{
				// Exceptions from the called method cannot be propagated
				// since this method is called by the Win32 thread that
				// checks for available cards. So the exception is logged.
				BasicCardLogger.Instance.LogException(GetType().Name, "request_CardAvailableEvent", ex);

				// Only a service not yet handed over is disposed. A failure during disposal is
				// logged as well, so no exception leaves this handler.
				if(bcs != null)
				{
					try
					{
						// Free resources occupied by unused ICardService
						bcs.Dispose();
					}
					catch(Exception ex2)
					{
						BasicCardLogger.Instance.LogException(GetType().Name, "request_CardAvailableEvent", ex2);
					}
				}

				// No exception is thrown. The caller does not expect one.
			}
		}



		/// <summary>
		/// Raises a CardServiceEvent card event and makes sure that all exceptions are handled
		/// properly.
		/// </summary>
		/// <param name="args">The arguments for the CardServiceEvent card event.</param>
		private void InvokeServiceEvents(CardServiceEventArgs args)
		{
			EventHandler<CardServiceEventArgs>[] temp;

			lock(syncObj)
			{
				// The snapshot is taken under the lock, so handlers that subscribe or unsubscribe
				// during the loop do not affect this pass.
				temp = serviceEvents.ToArray();
			}

			foreach(EventHandler<CardServiceEventArgs> eh in temp)
			{
				try
				{
					eh(this, args);
					// The first consumer wins. For handlers H1, H2 and H3 where H2 sets
					// ServiceConsumed, H1 and H2 run and H3 is never called.
					if(args.ServiceConsumed)
						break;
				}
				catch(Exception ex)
				{
					// A throwing handler is logged and the loop goes on with the next one. Target
					// is null for static methods, so those are logged under the Unknown label.
					object target = eh.Target;
					string targetType;
					if(target != null)
						targetType = target.GetType().AssemblyQualifiedName;
					else
						targetType = "Unknown";

					string delegateValue = eh.Method.ToString();

					BasicCardLogger.Instance.LogException(targetType, delegateValue, ex);
				}
			}
		}



		/// <summary>
		/// Called when the service instance has been disposed.
		/// </summary>
		/// <param name="service">Reference to the disposed service.</param>
		internal void ServiceDisposed(ICardService service)
		{
			// Off the invoker's thread, the call is sent through serviceDisposedDelegate. Invoke
			// blocks, and the method runs again on the context thread, where InvokeRequired is
			// false and the else branch runs.
			if(invoker != null && invoker.InvokeRequired)
				// Become thread-safe
				// Invoke blocks until the method returns.
				invoker.Invoke(serviceDisposedDelegate, new object[] {service});
			else
			{
				CardServiceEventArgs eventArgs = null;

				lock(syncObj)
				{
					MonitoredCardEventRef foundRef = null;

					// Inform user application of removed service
					foreach(MonitoredCardEventRef monRef in cardEventsToMonitor)
					{
						// Matched by service reference. A service that was never consumed, or that
						// a card removal already took out, finds no entry and raises no second
						// ServiceUnavailable event.
						if(object.ReferenceEquals(monRef.service, service))
						{
							eventArgs = new CardServiceEventArgs(monRef.service, CardServiceEventType.ServiceUnavailable);
							foundRef = monRef;
							break;
						}
					}

					cardEventsToMonitor.Remove(foundRef);
				}

				if(eventArgs != null)
					InvokeServiceEvents(eventArgs);
			}
		}



		/// <summary>
		/// Creates a new instance of a class derived from ICardService interface from
		/// the specified Type instance.
		/// </summary>
		/// <param name="typeOfService">The type to instantiate. Must be derived from
		/// ICardService and has a default constructor.</param>
		/// <returns>A new instance of a class derived from ICardService.</returns>
		/// <exception cref="System.ArgumentNullException">
		/// typeOfService is null.
		/// </exception>
		/// <exception cref="System.ArgumentException">
		/// typeOfService is not derived from ICardService or has no default constructor.
		/// </exception>
		private ICardService CreateService(Type typeOfService)
		{
			// Check for null reference
			if(null == typeOfService)
				throw new ArgumentNullException();

			// Since typeOfService is a derived class of ICardService, it must have a public
			// default constructor.
			System.Reflection.ConstructorInfo ci;
			// IsAssignableFrom rejects types that do not implement ICardService. GetConstructor
			// with an empty array finds only a public parameterless instance constructor. Either
			// failure throws ArgumentException, so RequestService fails before anything is
			// registered.
			if(!typeof(ICardService).IsAssignableFrom(typeOfService) ||
			   null == (ci = typeOfService.GetConstructor(emptyTypeArray)))
				throw new ArgumentException
				(
					"Type of service must implement ICardService and must have a default constructor.",
					"typeOfService"
				);

			// Now we can call the constructor of the requested service.
			return (ICardService) ci.Invoke(emptyObjectArray);
		}



		/// <summary>
		/// Performs an asynchronous request for a card service.
		/// </summary>
		/// <param name="srvType">The type of the requested card service. Must be derived
		/// from ICardService interface.</param>
		/// <param name="once">If true, the request shall be canceled after the first valid
		/// card.</param>
		/// <param name="state">Will be passed to user code as part of the event argument.</param>
		/// <returns>A reference to the request object for the asynchronous request. Can
		/// be stored for later cancellation.</returns>
		/// <exception cref="System.ObjectDisposedException">
		/// The CardReaderEventProvider instance has been disposed.
		/// </exception>
		public IRequest RequestService(Type srvType, bool once, object state)
		{
			// Check this object's state.
			if(disposed)
				throw new ObjectDisposedException(this.ToString());


			// Gather some info
			RequestInfo rqi = new RequestInfo();
			// The RequestInfo rides along as the request's Tag, and request_CardAvailableEvent
			// reads srvType from it to build one service per reported card. The service created
			// for the ProviderRequest constructor supplies the request's card selector and share
			// mode. With once set, the open request count of 1 makes the request cancel itself
			// after the first raised card.
			rqi.srvType = srvType;
			rqi.once = once;
			rqi.state = state;

			// Create a reference on our internal state
			ProviderRequest pr = new ProviderRequest(CreateService(srvType), this);

			// If the service object is to be requested only once, set the proper number
			// of open requests.
			if(once)
				pr.OpenRequestCount = 1;

			// Set the user's state as the tag of the request object. This way we avoid
			// bookkeeping of the state.
			pr.Tag = rqi;
			// Request card events in the context of the calling thread.
			pr.EventContext = invoker;

			// If there are specific readers to monitor set, tell them to the request instance.
			// Otherwise monitor all available readers for incoming cards.
			if(readersToMonitor != null)
				pr.MonitoredReaders = readersToMonitor.ToArray();

			// Register event handler at the request.
			pr.CardAvailableEvent += new EventHandler<CardAvailableEventArgs>(request_CardAvailableEvent);
			// Both handlers are invoked through the request's EventContext, which is this
			// provider's invoker when one was given.
			pr.CardRemoveEvent += new EventHandler<CardRemoveEventArgs>(request_CardRemoveEvent);

			lock(syncObj)
			{
				// Same lazy start as in the CardEvent accessor, so requesting a service can also
				// start the observer. The request is recorded before the observer sees it, so
				// Dispose can cancel it.
				if(!observerStarted)
				{
					if(Observer.ObserverState == ObserverState.Inactive)
					{
						observerStarted = true;
						Observer.Start(true);
					}
				}

				// Add the request to our internal state store.
				requests.Add(pr);
			}

			// Put the request to the observer.
			Observer.RequestCard(pr);

			// Return to user.
			return pr;
		}



		/// <summary>
		/// Occurs when a card service has become available or is no longer available.
		/// </summary>
		public event EventHandler<CardServiceEventArgs> ServiceEvent
		{
			add
			{
				if(disposed)
					throw new ObjectDisposedException(GetType().Name);

				lock(syncObj)
				{
					serviceEvents.Add(value);
				}
			}
			remove
			{
				lock(syncObj)
				{
					serviceEvents.Remove(value);
				}
			}
		}



		/// <summary>
		/// Releases all resources used by this instance.
		/// </summary>
		public void Dispose()
		{
			// The unlocked test is a fast path. It is repeated under disposeLock so that only one
			// caller performs the cleanup.
			if(disposed)
				return;

			lock(disposeLock)
			{
				if(disposed)
					return;

				// Set first so that the event accessors and RequestService reject new work from
				// here on.
				disposed = true;

				// Remove own event handler from observer
				Observer.RemoveCardEventHandler(cardEventHandler);

				// Cancel all open requests
				ProviderRequest[] pr = requests.ToArray();

				// Iterates a copy, because each ProviderRequest.Cancel removes itself from
				// requests under syncObj.
				foreach(ProviderRequest r in pr)
					r.Cancel();

				// Finally unregister from observer
				Observer.RemoveCardReaderEventProvider(this);
			}
		}



		/// <summary>
		/// Initializes a new instance for the specified synchronization context.
		/// </summary>
		/// <param name="invokeContext">If this parameter is not null, the context has to
		/// be thread-manipulating, i. e. provide the Invoke() method. In particular, events
		/// will be invoked from within that context.</param>
		/// <param name="cardSelector">Determines the kind of cards to accept. If null,
		/// all cards will be accepted.</param>
		/// <param name="readersToMonitor">Reader instances to monitor for available
		/// cards. If null, all available readers will be monitored.</param>
		/// <param name="startReaderObserver">Determines, whether the CardReaderObserver will be
		/// started immediately or later, when a card event or service event handler is added.</param>
		/// <param name="observer">Can be used to override the default observer with one that is sharing
		/// its threads with other observers.</param>
		public CardReaderEventProvider(ISynchronizeInvoke invokeContext, ICardSelector cardSelector, ICardReader[] readersToMonitor, bool startReaderObserver, CardReaderObserver observer)
		{
			// A null observer makes the Observer property fall back to CardReaderObserver.Instance
			// on every access.
			this.observer = observer;

			// Create a reusable reference on the card event handler and register it at the observer.
			cardEventHandler = new CardEventHandler(InternalEventHandler);
			// Registration happens before readersToMonitor and invoker are stored.
			// InternalEventHandler only reads cardEvents and syncObj, which the field initializers
			// have already set.
			Observer.AddCardReaderEventProvider(this);
			Observer.AddCardEventHandler(cardEventHandler, invokeContext, cardSelector, readersToMonitor);

			// Save the list of readers to monitor for CardEvent notifications.

			// First remember which source we use. This determines if card events will be received from
			// the observer or only service events from our own request handling.
			if(readersToMonitor == null)
				this.readersToMonitor = null;
			else
				this.readersToMonitor = new List<ICardReader>(readersToMonitor);

			// Start observer on demand
			observerStarted = !startReaderObserver;

			// Serves as the EventContext of each request and as the target for marshalling
			// ServiceDisposed.
			invoker = invokeContext;

			// Initialize internal members.
			serviceDisposedDelegate = new ServiceDisposedDelegate(ServiceDisposed);
		}



		/// <summary>
		/// Calls Dispose() if not yet done by the user.
		/// </summary>
		~CardReaderEventProvider()
		{
			// Runs the same cleanup on the finalizer thread when the application never called
			// Dispose.
			Dispose();
		}



		/// <summary>
		/// Initializes a new instance for the specified synchronization context.
		/// </summary>
		/// <param name="invokeContext">If this parameter is not null, the context has to
		/// be thread-manipulating, i. e. provide the Invoke() method. In particular, events
		/// will be invoked from within that context.</param>
		/// <param name="cardSelector">Determines the kind of cards to accept. If null,
		/// all cards will be accepted.</param>
		/// <param name="readersToMonitor">Reader instances to monitor for available
		/// cards. If null, all available readers will be monitored.</param>
		/// <param name="observer">Can be used to override the default observer with one that is sharing
		/// its threads with other observers.</param>
		public CardReaderEventProvider(ISynchronizeInvoke invokeContext, ICardSelector cardSelector, ICardReader[] readersToMonitor, CardReaderObserver observer)
			: this(invokeContext, cardSelector, readersToMonitor, true, observer)
		{
		}



		/// <summary>
		/// Initializes a new instance for the specified synchronization context.
		/// </summary>
		/// <param name="invokeContext">If this parameter is not null, the context has to
		/// be thread-manipulating, i. e. provide the Invoke() method. In particular, events
		/// will be invoked from within that context.</param>
		/// <param name="cardSelector">Determines the kind of cards to accept. If null,
		/// all cards will be accepted.</param>
		/// <param name="readersToMonitor">Reader instances to monitor for available
		/// cards. If null, all available readers will be monitored.</param>
		public CardReaderEventProvider(ISynchronizeInvoke invokeContext, ICardSelector cardSelector, 
			ICardReader[] readersToMonitor)
			: this(invokeContext, cardSelector, readersToMonitor, true, null)
		{
		}



		/// <summary>
		/// Initializes a new instance for the specified invoking context and observer.
		/// All readers present will be monitored.
		/// </summary>
		/// <param name="invokeContext">If this parameter is not null, the context has to
		/// be thread-manipulating, i. e. provide the Invoke() method. In particular, events
		/// will be invoked from within that context.</param>
		/// <param name="observer">Can be used to override the default observer with one that is sharing
		/// its threads with other observers.</param>
		public CardReaderEventProvider(ISynchronizeInvoke invokeContext, CardReaderObserver observer)
			: this(invokeContext, null, null, true, observer)
		{
		}



		/// <summary>
		/// Initializes a new instance for the specified invoking context.
		/// All readers present will be monitored.
		/// </summary>
		/// <param name="invokeContext">If this parameter is not null, the context has to
		/// be thread-manipulating, i. e. provide the Invoke() method. In particular, events
		/// will be invoked from within that context.</param>
		public CardReaderEventProvider(ISynchronizeInvoke invokeContext)
			: this(invokeContext, null, null, true, null)
		{
		}



		/// <summary>
		/// Initializes a new instance for the specified synchronization context and
		/// monitors all readers currently available.
		/// </summary>
		/// <param name="invokeContext">If this parameter is not null, the context has to
		/// be thread-manipulating, i. e. provide the Invoke() method. In particular, events
		/// will be invoked from within that context.</param>
		/// <param name="cardSelector">Determines the kind of cards to accept. If null,
		/// all cards will be accepted.</param>
		/// <param name="observer">Can be used to override the default observer with one that is sharing
		/// its threads with other observers.</param>
		public CardReaderEventProvider(ISynchronizeInvoke invokeContext, ICardSelector cardSelector, CardReaderObserver observer)
			: this(invokeContext, cardSelector, null, true, observer)
		{
		}



		/// <summary>
		/// Initializes a new instance for the specified synchronization context and
		/// monitors all readers currently available.
		/// </summary>
		/// <param name="invokeContext">If this parameter is not null, the context has to
		/// be thread-manipulating, i. e. provide the Invoke() method. In particular, events
		/// will be invoked from within that context.</param>
		/// <param name="cardSelector">Determines the kind of cards to accept. If null,
		/// all cards will be accepted.</param>
		public CardReaderEventProvider(ISynchronizeInvoke invokeContext, ICardSelector cardSelector)
			: this(invokeContext, cardSelector, null, true, null)
		{
		}



		/// <summary>
		/// Initializes a new instance for the specified synchronization context with
		/// a list of readers to monitor.
		/// </summary>
		/// <param name="invokeContext">If this parameter is not null, the context has to
		/// be thread-manipulating, i. e. provide the Invoke() method. In particular, events
		/// will be invoked from within that context.</param>
		/// <param name="readersToMonitor">Reader instances to monitor for available
		/// cards.</param>
		/// <param name="observer">Can be used to override the default observer with one that is sharing
		/// its threads with other observers.</param>
		public CardReaderEventProvider(ISynchronizeInvoke invokeContext, ICardReader[] readersToMonitor, CardReaderObserver observer)
			: this(invokeContext, null, readersToMonitor, true, observer)
		{
		}



		/// <summary>
		/// Initializes a new instance for the specified synchronization context with
		/// a list of readers to monitor.
		/// </summary>
		/// <param name="invokeContext">If this parameter is not null, the context has to
		/// be thread-manipulating, i. e. provide the Invoke() method. In particular, events
		/// will be invoked from within that context.</param>
		/// <param name="readersToMonitor">Reader instances to monitor for available
		/// cards.</param>
		public CardReaderEventProvider(ISynchronizeInvoke invokeContext, ICardReader[] readersToMonitor)
			: this(invokeContext, null, readersToMonitor, true, null)
		{
		}



		/// <summary>
		/// This is the underlying event handler for everything that you need to get notified
		/// about. All public signalling of events is done asynchronously by providing safe
		/// access to the user's code.
		/// </summary>
		private void InternalEventHandler
		(
			object sender,
			CardEvent e
		)
		{
			EventHandler<CardReaderEventArgs>[] pubEvents;
			CardReaderEventArgs pubArgs;

			lock(syncObj)
			{
				pubEvents = cardEvents.ToArray();
			}

			// The sender is cast to ICardReader. One args object is shared by every handler.
			pubArgs = new CardReaderEventArgs((ICardReader) sender, e);

			foreach(EventHandler<CardReaderEventArgs> h in pubEvents)
			{
				try
				{
					// Each handler is isolated: an exception is logged with the handler's target
					// type and method, and the remaining handlers still run.
					h(this, pubArgs);
				}
				catch(Exception ex)
				{
					object target = h.Target;
					string targetType;
					if(target != null)
						targetType = target.GetType().AssemblyQualifiedName;
					else
						targetType = "Unknown";

					string delegateValue = h.Method.ToString();

					BasicCardLogger.Instance.LogException(targetType, delegateValue, ex);
				}
			}
		}



		/// <summary>
		/// Created once in the constructor, so Dispose can remove the same delegate instance from
		/// the observer.
		/// </summary>
		private CardEventHandler cardEventHandler;
		/// <summary>
		/// True once this instance has started the observer, or from construction when
		/// startReaderObserver was false. In either case no further start attempts are made.
		/// </summary>
		private bool observerStarted;
		private bool disposed;
		/// <summary>
		/// Null means all readers. Otherwise each request gets a fresh array copied from this list.
		/// </summary>
		private List<ICardReader> readersToMonitor;
		private ISynchronizeInvoke invoker;


		// Use delegate with parameter
		private ServiceDisposedDelegate serviceDisposedDelegate;

		// Stores the user code as registered as EventHandler of the CardEvent event.
		private List<EventHandler<CardReaderEventArgs>> cardEvents = new List<EventHandler<CardReaderEventArgs>>();
		// Stores user code registered as EventHandler for the ServiceEvent event.
		private List<EventHandler<CardServiceEventArgs>> serviceEvents = new List<EventHandler<CardServiceEventArgs>>();

		// Services consumed by user code, together with the readers holding their cards.
		private List<MonitoredCardEventRef> cardEventsToMonitor = new List<MonitoredCardEventRef>();

		// This list stores all current card requests. The sole purpose is to support
		// cancellation keeping our infrastructure alive. If cancelation had no effect
		// on the infrastructure (as it doesn't without this list, because we cannot
		// create events nowhere but in the observer), a user cannot cancel any requests
		// on one single CardReaderEventProvider instance.
		private List<ProviderRequest> requests = new List<ProviderRequest>();

		// Used to make sure that Dispose() is being executed only *one* time.
		private object disposeLock = new object();

		// Used to synchronize internal state.
		private object syncObj = new object();




		private CardReaderObserver observer;
		/// <summary>
		/// Resolved on each access rather than cached.
		/// </summary>
		private CardReaderObserver Observer
		{
			get
			{
				if(observer != null)
					return observer;

				return CardReaderObserver.Instance;
			}
		}
	}
}
