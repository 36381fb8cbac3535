/*
 * Provides the shared base for card readers attached to a serial port, with wrappers for opening,
 * purging, sending on and reading from the port. Device-specific work is left to abstract Int*
 * members. Connect hands out SerialReaderCardConnection objects, and Status works out shared and
 * exclusive availability from card presence, the connections list and the locked flag. Every
 * connection of a reader shares its lockSync monitor. A connection that calls Lock sets the
 * reader's locked flag, and the other connections then wait on that monitor for up to 30 seconds
 * before sending commands or resetting. Unlock, Dispose and pulled detection wake the waiting
 * threads by pulsing the same monitor.
 */
using System.Collections;
using System.Threading;
using BasicCard.Framework;
using BasicCard.GenericCards;
using BasicCard.Logging;
using BasicCard.ProcessorCards;
using QuateDex.Serial;

namespace BasicCard.Terminals.Serial {

	public abstract class SerialReader : ICardReader {

		// fields ---------------------------------------------------------

		// the port
		protected SerialPort port;
		// true if port is open
		private bool portIsOpen = false;
		// port ID
		private int portID;
		
		// card connections
		protected ArrayList connections = new ArrayList();
		
		// card status
		internal CardReaderStatus status = new CardReaderStatus();
		
		// locking
		internal bool locked = false;
		/// <summary>
		/// Set by Connect for a non-shared connection and cleared by a connection's Dispose once
		/// the connections list is empty.
		/// </summary>
		internal bool exclusive = false;
		/// <summary>
		/// Serves both as the mutual-exclusion lock around card access and as the wait/pulse
		/// channel that signals a released connection lock.
		/// </summary>
		internal object lockSync = new object();

		// name
		internal string name;

		// observer
		internal CardReaderObserver observer;


		// construction ---------------------------------------------------

		protected SerialReader() {
		}
		
		protected internal abstract bool CheckIfReaderConnected();
		
		// properties -----------------------------------------------------
		
		public abstract string TypeID{ get; }
		public abstract CardType DetectCardType();
		public abstract CardType CardType { set; get; }
		protected internal bool PortIsOpen { get { return portIsOpen; } }
		public abstract Atr Atr { get; }
		
		protected internal int PortID {
			get { return portID; }
			set {
				portID = value;
				// Setting the ID also sets the reader name, e.g. 3 becomes "COM3", and the port.
				name = PortNameFromID(value);
				port = new SerialPort((short)value);
			}
		}
			
		protected internal static string PortNameFromID(int portID) {
			return string.Format("COM{0}", portID);
		} 
		
		// port communication ---------------------------------------------

		protected void PortPurgeIn() {
			port.PurgeIn();
		}

		protected void PortPurgeOut() {
			port.PurgeOut();
		}
		
		protected void PortPurge() {
			PortPurgeOut();
			PortPurgeIn();
		}
		
		protected void PortOpen() {
			SerialPortStatus status = port.Open();
			// The open flag is set only on SUCCESS; any other status is thrown as a
			// SerialPortException carrying that status.
			if (status == SerialPortStatus.SUCCESS) portIsOpen = true;
			else throw new SerialPortException((PortStatus)status);
		}
				
		protected void PortClose() {
			// Closing is skipped if the port was never opened, so Dispose and the finalizer can
			// call this on a reader whose port was never opened.
			if (portIsOpen) port.Close();
		}

		protected PortStatus PortWaitForBytes(byte[] buff, int startpos, int len, int BlockTimeout, int CharacterTimeout) {
			return (PortStatus)port.WaitForBytes(buff, startpos, len, BlockTimeout, CharacterTimeout);
		}

		protected PortStatus PortWaitForByte(byte[] ch, int pos, int Timeout) {
			// The received byte is written straight into ch[pos] through the out parameter.
			return (PortStatus)port.WaitForByte(out ch[pos], Timeout);
		}
		
		protected PortStatus PortCheckForByte(byte[] ch) {
			return (PortStatus)port.CheckForByte(out ch[0]);
		}
		
		protected PortStatus PortTransmitByte(byte b) {
			return (PortStatus)port.TransmitByte(b);
		}
		
		protected PortStatus PortTransmitBytes(byte[] s) {
			return (PortStatus)port.TransmitBytes(s, 0, s.Length);
		}
		
		protected PortStatus PortTransmitBytes(byte[] s, int pos, int len) {
			return (PortStatus)port.TransmitBytes(s, pos, len);
		}

		protected void Sleep(int ms) {
			// Zero becomes one millisecond, because Thread.Sleep(0) only yields the time slice
			// instead of actually waiting.
			if (ms == 0) ms++;
			Thread.Sleep(ms);
		}
		
		// methods -------------------------------------------------------

		protected internal abstract void IntOpen();
		
		/// <summary>
		/// The status check and the setting of the exclusive flag happen under lockSync, so they
		/// cannot interleave with lock changes made by connections.
		/// </summary>
		public ICardConnection Connect(bool shared) {
			lock (lockSync) {
				// actual status of the card and the reader
				CardReaderStatus status = Status;
				// check if the shared/exclusive is available
				if ((shared && status.CardAvailableShared) ||
					(!shared && status.CardAvailableExclusive)) {
					// construction of the card connection
					SerialReaderCardConnection cc = new SerialReaderCardConnection(shared, this);
					lock (connections) connections.Add(cc);
					// lock if NOT shared
					if (!shared) exclusive = true;
					return cc;
				}
				else
					// card is not ready for connection
					throw new CardReaderException(StatusWord.swReaderLocked);
			}
		}
		
		public CardReaderStatus Status {
			get {
				// check the carrd in reader
				bool cir = IntIsCardInReader();
				status.CardInReader = cir;
				// check available of shared connection
				bool cas = (cir) && ((connections.Count == 0) || (!locked));
				status.CardAvailableShared = cas;
				// available of exclusive
				bool cae = (cir) && (connections.Count == 0);
				status.CardAvailableExclusive = cae;
				// The same status object is updated and returned on every call, so a reference a
				// caller keeps will show later values.
				return status;
			}
		}

		public string Name {
			get {
				return name;
			}
		}
		
		protected abstract int IntGetProtocol();
		
		protected abstract ResponseApdu IntDoCommandAndResponse(CommandApdu cmd);

		protected abstract bool IntIsCardInReader();

		protected abstract void IntPowerDownCard();

		protected abstract void IntReset(bool coldreset);
		
		protected abstract Atr IntGetAtr();

		public CardReaderObserver Observer {
			get {
				return observer;
			}
		}
		
		// Destructor -> dispose
		~SerialReader() {
			// The finalizer closes the port through Dispose.
			Dispose();
		}
		
		public void Dispose() {
			PortClose();
		}
	
		public override string ToString() {
			try {
				// If a derived TypeID or Name throws, the default object text is returned instead.
				return TypeID + ": " + Name;
			} catch (System.Exception) {
				return base.ToString();
			}
		}

		// nested classes -------------------------------------------------       

		public class SerialReaderCardConnection : IProcessorCardConnection {		

			// fields

			private ICommandAndResponseCrypt crypt;
			/// <summary>
			/// Once set, this is never cleared, and every later call that checks it fails with
			/// swCardPulled.
			/// </summary>
			private bool pulled;
			private bool shared;
			private bool connLocked;	// locked by this connection
			/// <summary>
			/// The ATR and protocol are captured when the connection is built and are not re-read
			/// after a Reset.
			/// </summary>
			private Atr atr;
			private int prot;
			
			private SerialReader rdr;		// card reader
			
			// construction

			public SerialReaderCardConnection(bool shared, SerialReader rdr) {
				this.rdr = rdr;
				this.shared = shared;
				// initial values
				atr = rdr.IntGetAtr();
				prot = rdr.IntGetProtocol();
			}
			
			// private methods
			
			protected void UpdateStatus() {
				// If reading card presence fails with a CommsException, the card is treated as
				// pulled. A pulled connection that held the lock releases it and wakes every
				// waiter with PulseAll, then removes itself from the reader's list.
				if (pulled) return;
				// check if the card is still in reader
				try {
					if (!rdr.IntIsCardInReader()) pulled = true;
				}
				catch (CommsException e) {
					BasicCardLogger.Instance.LogException(GetType().Name, "UpdateStatus", e);
					pulled = true;
				}
				// update internals
				if (pulled) {
					if (connLocked) {
						lock (rdr.lockSync) {
							connLocked = false;
							rdr.locked = false;
							System.Threading.Monitor.PulseAll(rdr.lockSync);
						}
					}
					rdr.connections.Remove(this);
				}
			}
			
			private void CheckPulled() {
				if (pulled) throw new CardReaderException(StatusWord.swCardPulled);
			}
			
			// access to the card allowed only in its lock or when this connection is locked
			private void CheckLock() {
				// This must run while lockSync is held. Monitor.Wait releases the monitor for up
				// to 30000 ms or until a pulse, then takes it back. An interrupt is swallowed, and
				// if the reader is still locked the call fails with swReaderLocked.
				if (rdr.locked && !connLocked) {
					try {
						Monitor.Wait(rdr.lockSync, 30000);
					}
					catch (System.Threading.ThreadInterruptedException) {
					}
					if (rdr.locked)
						throw new CardReaderException(StatusWord.swReaderLocked);
				}
			}
			
			// public methods

			public ResponseApdu DoCommandAndResponse(CommandApdu cmd) {
				// encryption
				if (crypt != null) cmd = crypt.EncryptCommand(cmd);
				// perform command
				ResponseApdu response;
				// Encryption and decryption happen outside the monitor, so only the actual
				// transfer to the card is serialized.
				lock (rdr.lockSync) {
					// check locking of the card access
					CheckLock();
					// check state
					CheckPulled();
					// perform
					response = rdr.IntDoCommandAndResponse(cmd);
				}
				// decryption
				if (crypt != null) response = crypt.DecryptResponse(response);
				return response;
			}

			public int Protocol {
				get {
					return prot;
				}
			}

			public ICommandAndResponseCrypt CommandAndResponseCrypt {
				set {
					crypt = value;
				}
				get {
					return crypt;
				}
			}

			public bool SupportsExtendedLength {
				get {
					// Serial readers here always report no extended-length support.
					return false;
				}
			}

			/// <summary>
			/// The pulled state is checked again inside the lock because the card may be removed
			/// while CheckLock is waiting.
			/// </summary>
			public void Reset(bool coldreset) {
				// check state
				CheckPulled();
				// perform reset
				lock (rdr.lockSync) {
					// check locking of the card access
					CheckLock();
					// check state
					CheckPulled();
					// reset
					rdr.IntReset(coldreset);
				}
			}
			
			public void Reset() {
				Reset(false);
			}

			/// <summary>
			/// Locking twice through the same connection throws swAlreadyLocked. If another
			/// connection holds the lock, this one waits for a release through CheckLock and then
			/// takes the lock.
			/// </summary>
			public void Lock() {
				// check state
				CheckPulled();
				// check if the connection is already locked
				if (connLocked) 
					throw new CardReaderException(StatusWord.swAlreadyLocked);
				// perform the lock
				lock (rdr.lockSync) {
					// Locking has a priority - when the card is not locked
					if (!rdr.locked) {
						rdr.locked = true;
						connLocked = true;
					} else {
						// wait for timeout or pending lock release
						// in case of lock release and when the card is still there - go next
						// check locking of the card access
						CheckLock();
						// check state
						CheckPulled();
						rdr.locked = true;
						connLocked = true;
					}
				}
			}

			/// <summary>
			/// Unlocking a connection that never locked does nothing. PulseAll wakes every waiting
			/// thread, as when a card is found pulled.
			/// </summary>
			public void Unlock() {
				// check state
				CheckPulled();
				// make unlocking
				if (connLocked) {
					lock (rdr.lockSync) {
						if (rdr.locked) {
							rdr.locked = false;
							connLocked = false;
							// observers should be notified
							System.Threading.Monitor.PulseAll(rdr.lockSync);
						}
					}
				}
			}
			
			/// <summary>
			/// Returns at once for a pulled connection, so repeated disposal does nothing. Removal
			/// from the list is guarded by the connections list rather than lockSync; the power-down
			/// and lock release then run under lockSync after waiting out any foreign lock.
			/// </summary>
			public void Dispose(bool powerDown) {
				// make sure that the connection should be disposed
				if (Pulled) return;
				// procedures for exclusive and shared are same
				// for the exclusive connection everybody else shoud be pulled
				lock (rdr.connections) {
					// we have to remove the connections anyway
					// because of 'pulled' status
					rdr.connections.Remove(this);
					// if there is no connection then it is not exclusive
					if (rdr.connections.Count == 0) rdr.exclusive = false;
				}
				// there are two states - locked or unlocked
				// consider locked state first (because unlocked is simple :))
				// at the first we have to lock all access to the reader
				// then we have to power down the card
				// then we have to set 'pulled' status
				// then we have to update all connected connections
				lock (rdr.lockSync) {
					// access to the card allowed only in its lock or when this connection is locked
					CheckLock();
					// check the state
					CheckPulled();
					// now we have to set the status to pulled
					pulled = true;
					// power down
					if (powerDown) {
						// power down the card
						rdr.IntPowerDownCard();
						// delete the connections and update status
						lock (rdr.connections) {
							// After a power-down the card is unusable for every connection in the
							// list, so all of them are marked pulled and leave it.
							foreach (SerialReaderCardConnection c in rdr.connections) c.pulled = true;
							rdr.connections.Clear();
						}
					}
					// everything else should be unlocked here
					if (connLocked) {
						rdr.locked = false;
						Monitor.PulseAll(rdr.lockSync);
					}
				}
			}
			
			public ICardReader CardReader {
				get {
					return rdr;
				}
			}
			
			public Atr Atr {
				get {
					return atr;
				}
			}

			public bool Pulled {
				get {
					return pulled;
				}
			}
			
			public bool Shared {
				get {
					return shared;
				}
			}
			
			public bool Locked {
				get {
					return connLocked;
				}
			}
			
			/// <summary>
			/// Disposing without an argument leaves the card powered.
			/// </summary>
			public void Dispose() {
				Dispose(false);
			}

		} // SerialReaderCardConnection

	}	// SerialReader

}
