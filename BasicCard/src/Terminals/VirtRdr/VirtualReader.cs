/*
 * Exposes processor-card readers, looked up by port number, as ICardReader objects.
 * VirtualReaderFactory builds the readers once, when the type is first used. A caller reads
 * Status, which polls the card state, and then Connect hands out Connection objects that send
 * APDUs through the reader. Each connection shares the reader's connection list, its locked flag
 * and its LockSync monitor. When the card is seen absent or pulled, every open connection is
 * marked pulled and dropped. Lock, Unlock and Dispose signal waiting connections through LockSync.
 */
using System;
using BasicCard;
using BasicCard.GenericCards;
using BasicCard.GsmSimCards;
using BasicCard.ProcessorCards;
using BasicCard.Logging;
using BasicCard.Mifare;
using QuateDex.PLib;

namespace BasicCard.Terminals.VirtRdr {

	/// <summary>
	/// Wraps one port's ProcessorCardReader and caches the ATR, the last polled card state and the
	/// card type.
	/// </summary>
	public class VirtualReader : ICardReader {
	
		/// <summary>
		/// One logger is shared by all readers and records each command, response and ATR with the
		/// reader name.
		/// </summary>
		private static BasicCardLogger logger = BasicCardLogger.Instance;

		private string name;
		private Atr atr;
		internal SmartCardState cardstate = SmartCardState.CardAbsent;
		/// <summary>
		/// Starts true so that the first CardPresent seen triggers a power-up and reset.
		/// </summary>
		internal bool cardChanged = true;
		internal bool locked = false;
		internal bool exclusive = false;
		private CardType cardtype = CardType.Unknown;
		private ProcessorCardReader intRdr;
		/// <summary>
		/// Commands are copied into this buffer and the response is written back over them, so each
		/// exchange is limited to its length.
		/// </summary>
		private byte[] apduBuffer = new byte[32500];

		internal object LockSync = new object();

		protected internal System.Collections.ArrayList connections = new System.Collections.ArrayList();
	
		protected CardReaderStatus status = new CardReaderStatus();
		
		/// <summary>
		/// A comms failure during lookup becomes a CardReaderException that carries the same status
		/// word.
		/// </summary>
		internal VirtualReader(int ComPort) {
			try {
				intRdr = ProcessorCardReaderManager.Instance[ComPort];

				name = string.Format("Debug:COM{0}", ComPort);
			} catch (QuateDex.PLib.CommsException e) {
				throw new CardReaderException((StatusWord)e.SW1SW2);
			}

		}
	
		public string TypeID { 
			get {
				return "Virtual";
			}
		}
	
		public string Name { 
			get {
				return name;
			}
		}
	
		/// <summary>
		/// Availability is checked and the connection registered while LockSync is held, so two
		/// callers cannot both pass the check against the same connection count.
		/// </summary>
		public ICardConnection Connect(bool shared) {
			ICardConnection c;
	
			lock (LockSync) {
				CardReaderStatus stat = Status;

				if (shared && stat.CardAvailableShared || 
				    !shared && stat.CardAvailableExclusive) {
					c = new Connection(shared, this);
					lock (connections) {
						connections.Add(c);
					}
				
					// The exclusive flag is cleared again by Connection.Dispose once the list is
					// empty.
					if (!shared)
						exclusive = true;

					return c;
				}
				throw new CardReaderException((StatusWord)0x67CE);	// card already in use...
			}
		}
	
		public Atr Atr {
			get {
				return atr;
			}
		}
	
		public CardType CardType {
			get { 
				return cardtype;
			}
			// The type can be set only once. A second set throws unless the value is still
			// Unknown.
			set { 
				lock (this) {
					if (cardtype != CardType.Unknown)
						throw new CardReaderException((StatusWord)0x67CF);	// card type already determined...
					cardtype = value; 
				}
			}
		}
	
		public CardType DetectCardType() {
			return CardType.Unknown;
		}

		public CardReaderStatus Status { 
			get {
				// Reading Status polls the hardware, and that poll may power up and reset a newly
				// inserted card or invalidate every connection.
				SmartCardState state = intGetCardState();
				bool inRdr = SmartCardState.CardPresent == state || SmartCardState.CardPoweredUp == state;
				status.CardInReader = inRdr;
				// Example: with one shared connection and no lock, a shared connect is allowed but
				// an exclusive one is not, because exclusive needs zero connections.
				bool avshared = inRdr && (connections.Count == 0 || !locked); // shared connection available
				status.CardAvailableShared = avshared;
				bool avexcl = inRdr && connections.Count == 0 ; // exclusive connection available
				status.CardAvailableExclusive = avexcl;
				return status;
			}
		}

		/// <summary>
		/// Locking on the reader serializes exchanges from all connections. The response length
		/// comes back through len, and the response is built from that many bytes of the buffer.
		/// </summary>
		internal ResponseApdu intDoCommandAndResponse(CommandApdu cmd) {
			try {
				lock (this) {
					logger.Log(BasicCardLogLevel.Communication, "{0} ({1})", cmd, Name);
					int len = cmd.Length;
					Array.Copy(cmd.Data, 0, apduBuffer, 0, len);

					intRdr.CommandAndResponse(apduBuffer, ref len, (ushort)apduBuffer.Length);

					ResponseApdu rsp = new ResponseApdu(apduBuffer, len);

					logger.Log(BasicCardLogLevel.Communication, "{0} ({1})", rsp, Name);
						
					return rsp;
				}
			} catch (QuateDex.PLib.CommsException e) {
				throw new CardReaderException((StatusWord)e.SW1SW2);
			}
		}

		internal Atr intGetATR() {
			return atr;
		}

		/// <summary>
		/// Falls back to 1 when the reader reports a negative value or fails. For example, -1 from
		/// GetProtocolType yields 1.
		/// </summary>
		internal int intGetProtocol() {
			lock (this) {
				int p;
				try {
					p = intRdr.GetProtocolType();
				} catch (QuateDex.PLib.CommsException e) {
					logger.LogException(GetType().Name,"intGetProtocol", e);
					p = -1;
				}
				if (p < 0)
					p = 1;
				return p;
			}
		}

		/// <summary>
		/// The presence read only surfaces comms errors. Failures and timeouts are ignored here,
		/// and any other error is rethrown.
		/// </summary>
		private SmartCardState intGetCardState() {
			lock (this) {
				try { 
					bool present = intRdr.IsCardInReader;
				} catch (QuateDex.PLib.CommsException e) {
					switch (e.SW1SW2) {
						case (ushort)StatusWord.CommunicationFailure:
						case (ushort)StatusWord.CommunicationTimeout: {
							// Communication error or timeout, ignore undefined state for now
						} break;
						default:
							throw new CardReaderException((StatusWord)e.SW1SW2);
					}
				}

				SmartCardState state;
				try {
					state = (SmartCardState)intRdr.CardState;
				} catch (QuateDex.PLib.CommsException e) {
					throw new CardReaderException((StatusWord)e.SW1SW2);
				}

				// Work is done only on a state change, so repeated polls in the same state just
				// return the cached value.
				if (state != cardstate) {
					switch (state) {
						case SmartCardState.CardPulled:
						// Sets cardChanged so that the next CardPresent is treated as a new card,
						// and marks every connection pulled before clearing the list.
						case SmartCardState.CardAbsent: {
							atr = null;
							cardChanged = true;
							// Invalidate all connections that exist
							lock (connections) {
								foreach (Connection conn in connections)
									conn.pulled = true;
								connections.Clear();
							}
						} break;
						case SmartCardState.CardPoweredUp: {
							// Card powered up, i.e. connected - nothing to do
							cardChanged = false;
						} break;
						// Example: cached CardAbsent, then the reader reports CardPresent.
						// intReset powers up the card and records the ATR, and CardPoweredUp is
						// cached. If the reset fails, the ATR is cleared and CardPresent is
						// cached.
						case SmartCardState.CardPresent: {
							// Card inserted
							// Check whether it did not power down, but was pulled & inserted again
							if (cardChanged) { // Yes
								// Try powerup, if impossible state is undefined
								try {
									// Powers up and resets!
									intReset(false);
									state = SmartCardState.CardPoweredUp;
								} catch (CardReaderException ex) {
									atr = null;
									logger.LogException(GetType().Name,"intGetCardState", ex);
								}
							}
							cardChanged = false;
						} break;
					} // Switch
					cardstate = state;
				}
				return cardstate;
			}
		}

		internal void intPowerDownCard() {
			lock (this) {
				try {
					intRdr.PowerDownCard();
				} catch (QuateDex.PLib.CommsException e) {
					CardReaderException ex = new CardReaderException((StatusWord)e.SW1SW2);
					throw ex;
				}
			}
		}

		/// <summary>
		/// A cold reset powers the card down before the reset. Both kinds replace the cached ATR
		/// with the one read after the reset.
		/// </summary>
		internal void intReset(bool coldreset) {
			lock (this) {
				if (coldreset)
					intPowerDownCard();				
				try {
					intRdr.ResetCard();
					byte[] atrbytes = intRdr.GetATR();
					atr = new ProcessorCardAtr(atrbytes);
				} catch (QuateDex.PLib.CommsException e) {
					throw new CardReaderException((StatusWord)e.SW1SW2);
				}
				logger.Log(BasicCardLogLevel.Communication, "{0} ({1})", atr, Name);
			}
		}
	}



	/// <summary>
	/// A handle to a VirtualReader. It keeps the ATR and protocol current at creation and can hold
	/// the reader's exclusive lock.
	/// </summary>
	internal class Connection : IProcessorCardConnection {

		private ICommandAndResponseCrypt crypt = null;
		internal bool pulled = false;
		internal bool shared = false;
		internal bool connLocked = false;
		private Atr atr = null;
		private int prot;
		private VirtualReader rdr;

		internal Connection(bool shared, VirtualReader rdr) {
			this.shared = shared;
			this.atr = rdr.intGetATR();
			this.prot = rdr.intGetProtocol();
			this.rdr = rdr;

		}
	
		/// <summary>
		/// Callers hold LockSync here. Monitor.Wait releases it and waits up to 30 seconds for
		/// PulseAll from Unlock or Dispose, and throws if another connection still holds the lock.
		/// </summary>
		private void checkLock() {
			if (rdr.locked && !connLocked) {
				try {
					System.Threading.Monitor.Wait(rdr.LockSync, 30000);
				} catch (System.Threading.ThreadInterruptedException) {
				}
				if (rdr.locked) {
					// timeout...remove connection
					throw new CardReaderException((StatusWord)0x67CE);      // card already in use...
				}
			}
		}
	
		private void checkPulled() {
			if (pulled) {
				throw new CardReaderException((StatusWord)0x6793);
			}
		}
	
		/// <summary>
		/// Encryption and decryption happen outside LockSync. Only the lock and pulled checks and
		/// the exchange itself are done under the monitor.
		/// </summary>
		public ResponseApdu DoCommandAndResponse(CommandApdu cmd) {
			if (crypt != null)
				cmd = crypt.EncryptCommand(cmd);
			ResponseApdu rsp;
			lock (rdr.LockSync) {
				checkLock();
				checkPulled();
				rsp = rdr.intDoCommandAndResponse(cmd);
			}
			if (crypt != null)
				rsp = crypt.DecryptResponse(rsp);
			return rsp;
		}

		public ICommandAndResponseCrypt CommandAndResponseCrypt { 

			get {
				return crypt;
			}

			set {
				crypt = value;
			}
		}
	
		public int Protocol {
			get {
				return prot;
			}
		}

		public bool SupportsExtendedLength {
			get { return false; }
		}

		public void Reset() {
			Reset(false);
		}

		/// <summary>
		/// Pulled is checked again after waiting for the lock, because a state poll or a power-down
		/// may have invalidated this connection meanwhile.
		/// </summary>
		public void Reset(bool coldreset) {
			checkPulled();
			lock (rdr.LockSync) {
				checkLock();
				checkPulled();
				rdr.intReset(coldreset);
				atr = rdr.Atr;
			}
		}

		/// <summary>
		/// The connection leaves the reader's list before the lock checks. The exclusive flag is
		/// released once no connections remain.
		/// </summary>
		public void Dispose(bool powerDown) {
			if (pulled)
				return;
			lock (rdr.connections) {
				rdr.connections.Remove(this);
				if (rdr.connections.Count == 0) {
					rdr.exclusive = false;
				}
			}
			lock (rdr.LockSync) {
				checkLock();
				checkPulled();
		    
				pulled = true; // dispose me
		    
				// Powering down invalidates every other connection on the reader as well.
				if (powerDown) {
					// power down card
					rdr.intPowerDownCard();
					// and pull all connections
					lock (rdr.connections) {
						foreach (Connection conn in rdr.connections) {
							conn.pulled = true;
						}
						rdr.connections.Clear();
					}
				}
		    
				// Releasing a lock held by this connection wakes every waiter blocked in checkLock.
				if (connLocked) {
					rdr.locked = false;
					System.Threading.Monitor.PulseAll(rdr.LockSync);
				}
			}
		}
	
		public ICardReader CardReader {
	    
			get {
				return rdr;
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
	
		public Atr Atr { 
			get {
				return atr;
			}
		}
	
		public bool Locked {
			get {
				return connLocked;
			}
		}
	
		/// <summary>
		/// Does nothing unless this connection holds the lock. PulseAll wakes connections blocked
		/// in checkLock.
		/// </summary>
		public void Unlock() {
			checkPulled();
			if (connLocked) {
				lock (rdr.LockSync) {
					if (rdr.locked) { // should always be the case...just to be sure...
						rdr.locked = false;
						connLocked = false;
						System.Threading.Monitor.PulseAll(rdr.LockSync);
					}
				}
			}
		}
	
		/// <summary>
		/// A second Lock on the same connection throws. When another connection holds the lock,
		/// this waits in checkLock and takes the lock once it is released.
		/// </summary>
		public void Lock() {
			checkPulled();
			if (connLocked) { 
				throw new CardReaderException((StatusWord)0x67CC); // double lock attempt !
			}
			lock (rdr.LockSync) {
				if (!rdr.locked) {
					rdr.locked = true;
					connLocked = true;
				} else {
					checkLock();
					checkPulled();
					rdr.locked = true;
					connLocked = true;
				}
			}
		}
		void System.IDisposable.Dispose() {
			Dispose(false);
		}
	}

	
	public class VirtualReaderFactory : ICardReaderFactory {
	    
		static private readonly ICardReader[] vrdr;

		/// <summary>
		/// Tries ports 201 to 204 in order. If a BasicCard.CommsException escapes the loop, vrdr
		/// stays the empty array, so none of the readers built so far are published.
		/// </summary>
		static VirtualReaderFactory() {
			vrdr = new ICardReader[0];
			try {
				System.Collections.ArrayList ps = new System.Collections.ArrayList();

				for (int port = 201; port <= 204; port++) {

					ICardReader p = new VirtualReader(port);

					ps.Add(p);
				}
				vrdr = (ICardReader[])ps.ToArray(typeof(ICardReader));
			} catch (BasicCard.CommsException e) {
				BasicCardLogger.Instance.LogException(typeof(VirtualReaderFactory).Name, "static VirtualReaderFactory", e);
			}
		}

		public VirtualReaderFactory() {
		}

		/// <summary>
		/// Uses an exact, case-sensitive match on Name and returns null when no reader has that
		/// name.
		/// </summary>
		public ICardReader this[string name] {
			get {	
				for (int i = 0 ; i < vrdr.Length ; i++ ) {
					if (name.Equals(vrdr[i].Name)) 
						return vrdr[i];
				}
				return null;
			}
		}
	
		public ICardReader[] Readers {
			get {
				return vrdr;
			}
		}
	}

	internal enum SmartCardState {
		CardAbsent,
		CardPresent,
		CardPoweredUp,
		CardPulled,
	}

}
