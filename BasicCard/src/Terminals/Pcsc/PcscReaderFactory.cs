/*
 * Keeps the list of PC/SC reader names and creates a PcscReader object for each name on first use,
 * caching it in readerMap. The Readers property refreshes the names from the PC/SC context and
 * builds any missing readers. When plug-and-play detection is configured, the first read of
 * Readers also starts a single background thread. That thread polls the context for reader
 * changes; on a change it reloads the readers and tells the observer to update its list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BasicCard.Framework;
using BasicCard.GenericCards;
using BasicCard.Logging;
namespace BasicCard.Terminals.Pcsc {
	[CLSCompliant(true)]
	public class PcscReaderFactory : ICardReaderFactory {
		
		// cards readers
		private string[] activeReaders;
		/// <summary>
		/// A null value marks a name that is known but has no reader object yet. No shown method
		/// removes entries, so a name that disappears and later reappears gets its earlier reader
		/// object back.
		/// </summary>
		private Dictionary<string, PcscReader> readerMap = new Dictionary<string, PcscReader>();
		
		// PCSC
		private PcscContext context = new PcscContext();

		// observer
		private CardReaderObserver observer;
		
		// pnp detection
		private PnpObserverThread pnpThread;
		
		// PNP detection enabled?
		private bool detectPnp;
		
		public PcscReaderFactory() {

			// The setting is read once, here, so changing it later has no effect on this factory.
			detectPnp = Properties.Instance.PcscDetectNewReaderPluggedIn;

		}
		
		private void UpdateReaderList() {
			string[] newReaders;
			lock (readerMap) {
				// get all readers
				newReaders = context.ReaderList;
				// add only new readers
				foreach (string name in newReaders) {
					// Existing names are skipped so that their reader objects, once created, are
					// not replaced by null placeholders.
					if (!readerMap.ContainsKey(name))
						readerMap.Add(name, null);
				}
				// set the readers list
				activeReaders = newReaders;
			}
		}

		private PcscReader LoadPcscReader(string name) { 
			lock (readerMap) {
				// if there is no such a reader
				if (!readerMap.ContainsKey(name)) return null;
				// Access to the reader object - create if needed
				PcscReader reader = readerMap[name];
				// The reader is built lazily and takes whatever observer is set at this moment.
				if (ReferenceEquals(reader, null)) {
					reader = new PcscReader(name);
					reader.observer = Observer;
					readerMap[name] = reader;
				}
				return reader;
			}
		}
		
		private void LoadAllPcscReaders() {
			// sync the access to all readers
			lock (readerMap) {
				// update readers list
				UpdateReaderList();
				// preload all cardreaders
				foreach (string name in activeReaders) LoadPcscReader(name);
			}
		}


		// PNP detection
		private class PnpObserverThread {
			// the outer class
			private PcscReaderFactory outer;
			// thread
			private Thread thread;
			public Thread Thread {
				get { return thread; }
			}
			// constructor
			public PnpObserverThread(PcscReaderFactory outer) {
				this.outer = outer;
				thread = new Thread(new ThreadStart(Run));
				thread.IsBackground = true;
				thread.Start();
			}
			// observing PNP
			private void Run() {
				try {
					thread.Name = "PnpObserverThread";
					BasicCardLogger.Instance.Log(BasicCardLogLevel.Info, "Observing card reader PNP");
					// The local copy starts as false, so the priority is only changed once the
					// observer's idle flag differs from the last value applied.
					bool idle = false;
					while (true) {
						// the thread priority is adjusted when 'idle' changes
						if (idle != CardReaderObserver.idle) {
							if (CardReaderObserver.idle) thread.Priority = ThreadPriority.BelowNormal;
							else thread.Priority = ThreadPriority.Normal;
							idle = CardReaderObserver.idle;
						}
						// make the check
						try {
							lock (outer.context) {
								// OnReaderPnp runs while the context lock is held and then takes
								// the readerMap lock, so these locks nest in that order on this
								// thread.
								if (outer.context.CheckReaderPlugAndPlay(2000)) {
									outer.OnReaderPnp();
								}
							}
							Thread.Sleep(CardReaderObserver.interval);
						}
						catch (ThreadInterruptedException) {
							// An interrupt leaves the loop, and the finally block logs that
							// observation has stopped.
							break;
						}
						catch (ThreadAbortException) {
							BasicCardLogger.Instance.Log(BasicCardLogLevel.Finer, "Aborting PNP observer thread for reader");
							break;
						}
					}
				}
				catch (Exception e) {
					BasicCardLogger.Instance.LogException(GetType().Name, "Run", e);
				}
				finally {
					BasicCardLogger.Instance.Log(BasicCardLogLevel.Info, "Stop observing card reader PNP");
				}
			}
		}


		// TerminalFactory members

		public CardReaderObserver Observer {
			get {
				return observer;
			}
			set {
				// The observer can be set only once; a second assignment throws even if it passes
				// the same object.
				if (!ReferenceEquals(observer, null)) throw new InvalidOperationException();
				observer = value;
			}
		}		
		
		public ICardReader[] Readers {
			get{
				// access to all readers
				lock (readerMap) {
					// preload all PcscReaders
					LoadAllPcscReaders();
					// make new list
					List<ICardReader> list = new List<ICardReader>();
					foreach (string name in activeReaders) {
						PcscReader reader = readerMap[name];
						// activeReaders holds only the current names, so readers left in the map
						// from unplugged devices are not returned.
						if (!ReferenceEquals(reader, null)) list.Add(reader);
					}
					// make PNP observer thread
					if ((detectPnp) && (pnpThread == null))
						pnpThread = new PnpObserverThread(this);
					// return the array
					return list.ToArray();
				}
			}
		}

		public ICardReader this[string name] {
			get {
				// An unknown name refreshes the name list once, so a reader plugged in before
				// Readers or the PNP thread updated the map is found; a name still unknown gives
				// null.
				lock (readerMap) {
					if (!readerMap.ContainsKey(name))
						UpdateReaderList();
					return LoadPcscReader(name);
				}
			}
		}

		// called by the PNP observer thread when the set of readers changed
		private void OnReaderPnp() {
			// we have to update readers list
			LoadAllPcscReaders();
			// notify the observer
			if (observer != null) 
				observer.UpdateReaderList();
		}

	}
}
