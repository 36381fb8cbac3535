/*
 * Wraps one PC/SC reader: PcscReader polls the reader through SCardGetStatusChange on its own
 * status context and caches presence flags, the ATR and a CardReaderStatus. Its Connect and Attach
 * methods build PcscConnection objects, which open or adopt an SCARDHANDLE on the reader's
 * separate connection context. Each connection then reads the card status so that Setup can fix T,
 * parse the ATR and build the protocol object. Commands go either through that protocol object
 * (T=0), which calls back through ProtocolInterface, or straight to SCardTransmit (T=1), with
 * optional encryption around both paths. A static list links each reader to its newest connection,
 * so a poll that sees a present card become empty makes that connection dispose itself. Native
 * calls on a connection are serialised by locking the reader's connectionContext, and status polls
 * lock statusContext.
 */
using System;
using System.Collections.Generic;
using QuateDex.Native;
using BasicCard.ProcessorCards;
using BasicCard.Framework;
using System.Threading;
using BasicCard.Logging;
using BasicCard.GenericCards;

namespace BasicCard.Terminals.Pcsc
{
    /// <summary>
    /// General interface for processor cardreaders via Pcsc library.
    /// This class implements a specific instance based on a pcsc reader name.
    /// </summary>
    /// <seealso cref="PcscDevice"/>
    /// <seealso cref="PcscReaderFactory"/>
    internal class PcscReader : MarshalByRefObject, ICardReader
    {
        /// <summary>
        /// Guards the whole of UpdateReaderState, so that the previous-present snapshot, the flag
        /// updates and the rstatus derivation from one poll are not interleaved with another
        /// caller's poll.
        /// </summary>
        object updateLockObject = new object();

        //Gesamtstatus/state of device
        internal string name;                           //Name of device
        /// <summary>
        /// Replaced only when a poll reports different ATR bytes, and set to null when the card is
        /// mute or empty or PC/SC returns no ATR.
        /// </summary>
        internal ProcessorCardAtr atr;                  //Atr of card (or null)
        internal BasicCardLogger logger;                //Logger singleton
        internal CardType cardtype = CardType.Processor;//Card type selected 
        internal int selectedT = -1;                    //Selected T number (or -1)

        //Ausfuehrlicher Status laut reader_status_change
        internal bool statePresent;                     //"Card present" flag
        /// <summary>
        /// These flags are rewritten together in UpdateReaderState, and only when PC/SC reports
        /// SCARD_STATE_CHANGED; on any other poll they keep their earlier values.
        /// </summary>
        internal bool stateInUse;                       //"Card in exclusive usage" flag
        internal bool stateExclusive;                   //"Reader is in exclusive usage" flag
        internal bool stateMute;                        //"Card data mute" flag
        internal bool stateIgnore;                      //"Ignore this reader" flag
        internal bool stateEmpty;                       //"Card removed" flag
        internal bool stateUnknown;                     //"unknown state"
        internal bool stateUnavailable;                 //"The device is unavailable"
        internal CardReaderObserver observer;           //"Reader observer instance"

        /// <summary>
        /// One-element copy of name, kept in step with it by AssignName; its entry is written into
        /// szReader before every status poll.
        /// </summary>
        readonly string[] readernames = new string[1];

        /// <summary>
        /// Single reader-state entry handed to SCardGetStatusChange with a count of 1 and reused on
        /// every poll of this reader.
        /// </summary>
        private SCard.SCARD_READERSTATE[] readerstates = new SCard.SCARD_READERSTATE[1];

        /// <summary>
        /// The status context is used, and locked, only for state polling, while connectionContext
        /// serves connect, transmit, reconnect and transaction calls; with separate contexts and
        /// locks, a status poll does not wait behind a card exchange.
        /// </summary>
        internal PcscContext statusContext = new PcscContext();
        internal PcscContext connectionContext = new PcscContext();

        /// <summary>
        /// Signature of the callback a connection registers; it is called once, when removal of the
        /// card is detected for that connection.
        /// </summary>
        private delegate void OnRemove(OpenConnectionInfo info);

        /// <summary>
        /// Entry in the static registry pairing a reader instance with the handle and removal
        /// callback of its newest connection. AddConnection keeps at most one entry per reader.
        /// </summary>
        private class OpenConnectionInfo
        {
            public PcscReader Reader { get; private set; }
            public IntPtr HScard { get; private set; }
            internal OnRemove CallbackOnRemove { get; set; }

            private bool removed = false;
            private bool disposed = false;
            /// <summary>
            /// One-way flag: only the first assignment of true records the removal and fires the
            /// callback. Assigning false, or true again, changes nothing.
            /// </summary>
            public bool CardRemoved
            {
                get { return removed; }
                set
                {
                    if(value && !removed) {
                        removed = true;
                        if(CallbackOnRemove != null) {
                            CallbackOnRemove(this);
                        }
                    }
                }
            }
            /// <summary>
            /// Also one-way: the first assignment of true removes this entry from the enclosing
            /// class's static list, taking that list's lock. Later assignments have no effect.
            /// </summary>
            public bool Disposed
            {
                get { return disposed; }
                set
                {
                    if(value && !disposed) {
                        disposed = true;
                        lock(openConnectionInfo) {
                            if(openConnectionInfo.Contains(this)) {
                                openConnectionInfo.Remove(this);
                            }
                        }
                    }
                }
            }
            public OpenConnectionInfo(PcscReader r, IntPtr h, OnRemove callback)
            {
                Reader = r;
                HScard = h;
                CallbackOnRemove = callback;
            }

        }
        /// <summary>
        /// Registry shared by every reader in the process, locked on the list object itself.
        /// </summary>
        private static List<OpenConnectionInfo> openConnectionInfo = new List<OpenConnectionInfo>();

        /// <summary>
        /// Replaces any entry whose reader is the same object (by reference, not by name), then
        /// adds the new one. Only the most recent connection on a reader is therefore notified of
        /// card removal; an older connection on the same reader is dropped from the registry.
        /// </summary>
        private static void AddConnection(PcscReader r, IntPtr hSCard, OnRemove callback)
        {
            lock(openConnectionInfo) {
                OpenConnectionInfo del = null;
                foreach(OpenConnectionInfo item in openConnectionInfo) {
                    if(object.ReferenceEquals(item.Reader, r)) {
                        del = item;
                        break;
                    }
                }
                if(del != null) {
                    openConnectionInfo.Remove(del);
                }
                openConnectionInfo.Add(new OpenConnectionInfo(r, hSCard, callback));
            }
        }

        /// <summary>
        /// Finds this reader's entry under the list lock and sets CardRemoved after leaving the
        /// lock and the loop. The callback it triggers ends by removing the entry from this same
        /// list.
        /// </summary>
        private void ProcessCardRemoved()
        {
            OpenConnectionInfo info = null;
            lock(openConnectionInfo) {
                foreach(OpenConnectionInfo item in openConnectionInfo) {
                    if(object.ReferenceEquals(item.Reader, this)) {
                        info = item;
                        break;
                    }
                }
            }
            if(info != null) {
                info.CardRemoved = true;
            }
        }

        /// <summary>
        /// Bits of EventState carried over into CurrentState after a change. CHANGED, IGNORE, MUTE
        /// and UNKNOWN are not among them.
        /// </summary>
        private static SCard.SCardState eventCopyMask = SCard.SCardState.SCARD_STATE_INUSE |
            SCard.SCardState.SCARD_STATE_EXCLUSIVE |
            SCard.SCardState.SCARD_STATE_ATRMATCH |
            SCard.SCardState.SCARD_STATE_PRESENT |
            SCard.SCardState.SCARD_STATE_EMPTY |
            SCard.SCardState.SCARD_STATE_UNAVAILABLE;

        /// <summary>
        /// PcscReader instances are build by reader factory implementations.
        /// This constructor should only be used by factory implementations!
        /// </summary>
        public PcscReader()
        {
            // Factories use this constructor and assign the reader name afterwards through
            // AssignName; until then name and readernames[0] are null.
            logger = BasicCardLogger.Instance;
            cardtype = CardType.Processor;
            name = null;
            readernames[0] = null;
        }


        /// <summary>
        /// The official constructor.
        /// </summary>
        /// <param name="pcscReaderName">Name of the pcsc device.</param>
        public PcscReader(string pcscReaderName):this()
        {
            AssignName(pcscReaderName);
        }

        /// <summary>
        /// Method to display reader name (as name of CardReader, not PC/SC Reader)
        /// </summary>
        /// <returns>Name of card reader instance.</returns>
        public override string ToString()
        {
            // For a reader named "X" this yields "PC/SC: X".
            return TypeID + ": " + Name;
        }


        /// <summary>
        /// Internal method to assign a pcsc reader name.
        /// </summary>
        /// <param name="name">Pcsc devices name.</param>
        internal void AssignName(string name)
        {
            // Both fields must change together: name feeds SCardConnect and the Name property, and
            // the array feeds status polling.
            this.name = name;
            this.readernames[0] = name;
        }


        /// <summary>
        /// Routine to check Pcsc status results. If errors are found, than exceptions are thrown.
        /// </summary>
        /// <param name="status">Pcsc status code.</param>
        /// <param name="T">Used io protocol type.</param>
        /// <param name="pcscCall">Name of the calling method.</param>
        /// <exception cref="PcscException">Signals pcsc specific errors.</exception>
        /// <exception cref="CardReaderException">Signals common card reader errors.</exception>
        /// <exception cref="CommsException">Signals errors in the communication protocol.</exception>
        internal static void CheckPcscStatus(SCard.SCardErrorCode status, int T, string pcscCall)
        {
            // Returns quietly on success. Otherwise it logs the code in hex as a warning and
            // always throws, choosing the exception type and status word from the code. T affects
            // only the unresponsive-card case, and pcscCall is used only in the log text.
            if(status == SCard.SCardErrorCode.SCARD_S_SUCCESS) {
                return;
            }

            BasicCardLogger.Instance.Log(BasicCardLogLevel.Warning,
                "PCSC error {0}  occured in {1}", status.ToString("X"), pcscCall);
            switch(status) {
                case SCard.SCardErrorCode.SCARD_E_NO_SERVICE:
                    throw new PcscException(StatusWord.swNoPcscDriver, status);

                case SCard.SCardErrorCode.SCARD_E_NO_MEMORY:
                    throw new PcscException(StatusWord.swTermOutOfMemory, status);

                case SCard.SCardErrorCode.SCARD_E_SHARING_VIOLATION:
                    throw new PcscException(StatusWord.swPcscReaderBusy, status);

                case SCard.SCardErrorCode.SCARD_E_UNKNOWN_READER:
                case SCard.SCardErrorCode.SCARD_E_READER_UNAVAILABLE:
                    throw new PcscException(StatusWord.swNoCardReader, status);

                case SCard.SCardErrorCode.SCARD_E_NO_SMARTCARD:
                    throw new PcscException(StatusWord.swNoCardInReader, status);

                case SCard.SCardErrorCode.SCARD_W_UNRESPONSIVE_CARD:
                    // Under T=1 this reports swCardTimedOut; under any other T, including the
                    // default 0 used by callers that have no protocol yet, it reports
                    // swCardTimedOutT0.
                    throw new PcscException(T == 1 ? StatusWord.swCardTimedOut : StatusWord.swCardTimedOutT0, status);

                case SCard.SCardErrorCode.SCARD_W_UNSUPPORTED_CARD:
                    throw new CardException(StatusWord.swBadATR);

                case SCard.SCardErrorCode.SCARD_W_UNPOWERED_CARD:
                case SCard.SCardErrorCode.SCARD_E_TIMEOUT:
                    throw new CardException(StatusWord.swCardTimedOut);

                // A reset or newly inserted card maps to swCardPulled. InternDoCommandAndResponse
                // watches for exactly this word to mark its connection as pulled.
                case SCard.SCardErrorCode.SCARD_W_RESET_CARD:
                case SCard.SCardErrorCode.SCARD_W_INSERTED_CARD:
                    throw new PcscException(StatusWord.swCardPulled, status);

                default:
                    throw new PcscException(StatusWord.swPcscError, status);

            }
        }

        /// <summary>
        /// Polls the reader once and refreshes the cached flags, atr and rstatus. rstatus is always
        /// re-derived from the flags, even when nothing changed. It also detects the
        /// present-to-empty transition and, only after releasing the update lock, reports it to the
        /// registered connection.
        /// </summary>
        private void UpdateReaderState()
        {
            bool statePresentPrev;                      //previous state of statePresent flag
            bool stateEmptyPrev;                        //previous stte of stateEmpty flag

            lock(updateLockObject) {
                statePresentPrev = statePresent;

                SCard.SCardErrorCode rv;
                // Only the status context is locked here, so polling runs independently of card
                // exchanges on connectionContext.
                lock(this.statusContext) {
                    readerstates[0].szReader = this.readernames[0];
                    rv = SCard.Instance.SCardGetStatusChange(this.statusContext.Handle, //Context for resource manager connection
                        1,
                        readerstates);
                }

                // A timeout means no change within the wait, so it is handled like success and the
                // cached flags stay as they are.
                if(rv == SCard.SCardErrorCode.SCARD_E_TIMEOUT) {
                    rv = SCard.SCardErrorCode.SCARD_S_SUCCESS; //Same as in windows
                }

                //^Pcsc error handling
                try {
                    // Any CommsException that is not already a CardReaderException is rethrown as
                    // one carrying the same status word, so Status, Atr and DetectCardType report
                    // reader exceptions for those codes.
                    CheckPcscStatus(rv, 0, "SCardGetStatusChange");
                } catch(CommsException comex) {
                    if(comex is CardReaderException) {
                        throw (CardReaderException)comex;
                    } else {
                        throw new CardReaderException(comex.SW1SW2);
                    }
                }

                // The flags below are decoded from EventState, the state PC/SC reports for this
                // poll.
                SCard.SCARD_READERSTATE state = readerstates[0];
                SCard.SCardState bitmask = state.EventState;

                // Without the CHANGED bit, nothing from this poll is decoded.
                if((bitmask & SCard.SCardState.SCARD_STATE_CHANGED) != 0) {
                    stateInUse = (((bitmask & SCard.SCardState.SCARD_STATE_INUSE) != 0) ? true : false);
                    stateIgnore = (((bitmask & SCard.SCardState.SCARD_STATE_IGNORE) != 0) ? true : false);
                    stateEmpty = (((bitmask & SCard.SCardState.SCARD_STATE_EMPTY) != 0) ? true : false);
                    stateMute = (((bitmask & SCard.SCardState.SCARD_STATE_MUTE) != 0) ? true : false);
                    stateExclusive = (((bitmask & SCard.SCardState.SCARD_STATE_EXCLUSIVE) != 0) ? true : false);
                    stateUnknown = (((bitmask & SCard.SCardState.SCARD_STATE_UNKNOWN) != 0) ? true : false);
                    stateUnavailable = (((bitmask & SCard.SCardState.SCARD_STATE_UNAVAILABLE) != 0) ? true : false);
                    statePresent = (((bitmask & SCard.SCardState.SCARD_STATE_PRESENT) != 0) ? true : false);

                    // Outcomes: mute, empty or no ATR gives null. A present card with ATR bytes
                    // gives a new ProcessorCardAtr when there was none or the bytes differ, and
                    // otherwise keeps the existing object. Any other case, such as an unavailable
                    // reader, leaves atr unchanged.
                    if(stateMute || stateEmpty || state.ATR == null) { //no or unusable atr
                        atr = null;
                    } else {
                        if(statePresent && !stateMute) {
                            if(atr == null || !atr.Equals(state.ATR)) {
                                atr = new ProcessorCardAtr(state.ATR);
                            }
                        }
                    }

                    //copy current state to "current state" structure member
                    readerstates[0].CurrentState = state.EventState & eventCopyMask;
                }
                //den zwischengespeicherten Status auch im Status-Objekt updaten
                rstatus.CardInReader = statePresent;
                // Example: card present, not mute, with another process holding it in use
                // (stateInUse true) and no exclusive flag. CardInReader and CardAvailableShared
                // come out true and CardAvailableExclusive false. A missing or mute card makes
                // both availability values false.
                if(!statePresent || stateMute) {
                    rstatus.CardAvailableExclusive = false;
                } else {
                    rstatus.CardAvailableExclusive = true && !stateInUse;
                }

                if(!statePresent || stateMute) {
                    rstatus.CardAvailableShared = false;
                } else {
                    rstatus.CardAvailableShared = true && !stateExclusive;
                }

                // The name notwithstanding, this holds "just removed": the card was present before
                // this poll and the reader is now empty. Example: poll 1 reports PRESENT and poll
                // 2 reports EMPTY, so this is true once. On poll 3 statePresentPrev is already
                // false, so the removal is not reported again.
                stateEmptyPrev = statePresentPrev && stateEmpty;
            }
            // Runs outside updateLockObject because the callback disposes the connection, which
            // takes connectionContext and calls PC/SC.
            if(stateEmptyPrev) {
                ProcessCardRemoved();
            }
        }



        #region ICardReader Member


        /// <summary>
        /// For the PC/SC reader, only the Processor type is allowed.
        /// </summary>
        public BasicCard.GenericCards.CardType CardType
        {
            get
            {
                return cardtype;
            }
            set
            {
                // Any type other than Processor is rejected with swNotSupported and leaves
                // cardtype unchanged.
                if(value != CardType.Processor) {
                    throw new CardReaderException(StatusWord.swNotSupported);
                }
                cardtype = value;
            }
        }

        public BasicCard.GenericCards.CardType DetectCardType()
        {
            // Polls first. An empty reader throws swNoCardInReader, and a mute card yields
            // Unknown. Every other state, including unavailable or unknown readers, yields
            // Processor.
            lock(this) {
                UpdateReaderState();
                if(stateEmpty) {
                    throw new CardReaderException(StatusWord.swNoCardInReader);
                }
                else if(stateMute) {
                    return CardType.Unknown;
                }
                return CardType.Processor;
            }
        }


        /// <summary>
        /// A single instance updated in place by every poll; callers of Status all hold this same
        /// object and see later polls' values.
        /// </summary>
        internal CardReaderStatus rstatus = new CardReaderStatus();
        /// <summary>
        /// Get the pcsc readers current state from pcsc.
        /// </summary>
        public CardReaderStatus Status
        {
            get
            {
                // Does not lock the reader object, unlike Atr; consistency rests on the lock
                // inside UpdateReaderState.
                UpdateReaderState();
                return rstatus;
            }
        }

        /// <summary>
        /// Get the name of the pcsc reader.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Determine the type of the cardreader.
        /// </summary>
        public string TypeID
        {
            get { return "PC/SC"; }
        }

        /// <summary>
        /// Get the atr (answer to reset) of the actual present icc.
        /// </summary>
        public Atr Atr
        {
            get
            {
                // Polls first, so the result reflects the card now in the reader. It is null when
                // no usable ATR is present.
                lock(this) {
                    UpdateReaderState();
                    return atr;
                }
            }
        }
        public CardReaderObserver Observer
        {
            get
            {
                return observer;
            }
        }
        #endregion

        /// <summary>
        /// Interface method to build a processor card connection 
        /// </summary>
        /// <param name="shared">true to open a shared pcsc connection</param>
        /// <returns>An instance of ICardConnection.</returns>
        /// <remarks>
        /// For descriptions of the private dummy parameters see ICardReader.ConnectProcessorCard
        /// </remarks>
        /// <seealso cref="ICardReader.ConnectProcessorCard"/>
        public ICardConnection Connect(bool shared)
        {
            // Passes both protocol preferences as true, so SCardConnect may pick T=0 or T=1.
            return new PcscConnection(shared, this);
        }

        /// <summary>
        /// Interface method to build a processor card connection
        /// </summary>
        /// <param name="readerName">Pcsc reader name.</param>
        /// <param name="shared">true to open a shared pcsc connection.</param>
        /// <param name="preferT0">use T0 if possible.</param>
        /// <param name="preferT1">use T1 if possible.</param>
        /// <returns>An IPcscConnection (derived from ICardConnection)</returns>
        /// <seealso cref="IPcscConnection"/>
        /// <seealso cref="ICardConnection"/>
        public IPcscConnection Attach(string readerName, bool shared, bool preferT0, bool preferT1)
        {
            // Renames this reader before connecting, so later status polls and ToString use
            // readerName as well.
            AssignName(readerName);
            return new PcscConnection(shared, preferT0, preferT1, this);
        }

        /// <summary>
        /// Interface method to build a processor card connection on existing
        /// SCARDHANDLE (for seeking existing context)
        /// </summary>
        /// <param name="hScard">Handle to connection must be prepared by user.</param>
        /// <returns>An ICardConnection interface for subsequent operations.</returns>
        /// <seealso cref="ICardConnection"/>
        public IPcscConnection Attach(IntPtr hScard)
        {
            // Adopts a handle the caller has already opened. The reader name is taken from
            // SCardStatus in that constructor rather than passed here.
            return new PcscConnection(hScard, this);
        }


        /// <summary>
        /// Exposes the status context, not the context used for connections.
        /// </summary>
        internal PcscContext PcscContext
        {
            get
            {
                return this.statusContext;
            }
        }


        /// <summary>
        /// Pcsc connection is an operational connection representation on a PcscReader instance.
        /// This class is an internal one (e.g. not visible outside the library). Cardtype specific
        /// port methods are excessively included.
        /// <para>
        /// This class has no public constructor and is constructed only by methods 
        /// provided by PcscDevice.
        /// </para>
        /// </summary>
        /// <seealso cref="PcscDevice"/>
        /// <seealso cref="PcscDeviceFactory"/>
        internal class PcscConnection : MarshalByRefObject, IPcscConnection, IProcessorCardConnection, ICardConnection, IDisposable
        {
            /// <summary>
            /// Interface to software command/response crypt methods.
            /// </summary>
            internal ICommandAndResponseCrypt crypt = null;
            /// <summary>
            /// Pcsc handle of the smre card reader connection.
            /// </summary>
            internal IntPtr hScard;
            /// <summary>
            /// To supervise, that the pcsc connection is opened shared or exclusive.
            /// </summary>
            internal bool shared = false;
            /// <summary>
            /// To supervise, that the card was not withdrawn.
            /// </summary>
            internal bool pulled;
            /// <summary>
            /// The atr instance of the connected processor card.
            /// </summary>
            internal ProcessorCardAtr atr;
            /// <summary>
            /// THe protocol instance of the connected processor card.
            /// </summary>
            internal Protocol protocol;
            /// <summary>
            /// Handed to Protocol.ProcessAtr in Setup, so the protocol object built there can send
            /// raw T=0 exchanges back through this connection.
            /// </summary>
            internal ProtocolInterface protinterface;
            /// <summary>
            /// If true, the card is in a card transaction.
            /// </summary>
            internal bool locked = false;
            /// <summary>
            /// The io protocol to be used: 0 = T0, 1 = T1
            /// </summary>
            internal int T;
            /// <summary>
            /// Requested protocols. The constructors and ReAttach use these flags, while Reset uses
            /// them only when preferedSet is true, which only the PreferedProtocol setter turns on.
            /// </summary>
            bool preferT0;
            bool preferT1;
            bool preferedSet = false;
            /// <summary>
            /// Setter for preferenced protocol ( 0 -> T0, 1 -> T1)
            /// </summary>
            public int PreferedProtocol
            {
                get
                {
                    // Only a single preference counts: both or neither gives -1, T0 alone gives 0
                    // and T1 alone gives 1.
                    if((preferT0 && preferT1) || (!preferT0 && !preferT1)) {
                        return -1;
                    } else if(preferT0) {
                        return 0;
                    } else if(preferT1) {
                        return 1;
                    }
                    return -1;
                }
                set
                {
                    // Values other than 0, 1 and -1 leave all three fields unchanged.
                    switch(value) {
                        case 0:
                            preferT0 = true;
                            preferT1 = false;
                            preferedSet = true;
                            break;
                        case 1:
                            preferT0 = false;
                            preferT1 = true;
                            preferedSet = true;
                            break;
                        case -1:
                            preferT0 = false;
                            preferT1 = false;
                            preferedSet = false;
                            break;
                    }
                }
            }

            /// <summary>
            /// This constructor is for opening connection with T preferences
            /// </summary>
            internal PcscConnection(bool shared, PcscReader outer)
                : this(shared, true, true, outer)
            { }

            //Designates the pcscreader instance built on
            internal PcscReader outer;
            internal CardReaderStatus status = new CardReaderStatus();


            //All others
            bool doNotLog = CommandApdu.DoNotLogGlobal;

            /// <summary>
            /// This constructor is internal to this library. You must
            /// build instances of this class using PcscDevice.ConnectProcessorCard,
            /// or PcscSuperDevice.ConnectProcessorCard methods.
            /// </summary>
            /// <param name="shared">To open session exclusively</param>
            /// <param name="preferT0"></param>
            /// <param name="preferT1"></param>
            /// <param name="outer"></param>
            internal PcscConnection(bool shared, bool preferT0, bool preferT1, PcscReader outer)
            {
                // pulled starts true and the handle invalid, so a connection whose constructor
                // throws midway reports itself pulled and is refused by DoCommandAndResponse.
                this.protinterface = new ProtocolInterface(this);
                this.outer = outer;
                this.pulled = true;
                this.shared = shared;                                   //Exclusive or shared conection
                this.hScard = PcscContext.InvalidHandleValue;   //No errors, no connection yet
                this.preferT0 = preferT0;
                this.preferT1 = preferT1;


                // The Shared property reads the field assigned just above.
                SCard.SCardShare share;
                if(this.Shared) {
                    share = SCard.SCardShare.SCARD_SHARE_SHARED;
                } else {
                    share = SCard.SCardShare.SCARD_SHARE_EXCLUSIVE;
                }
                SCard.SCardProtocol protType;


                // Both flags true gives T0|T1, and neither gives Undefined.
                SCard.SCardProtocol prefPref = SCard.SCardProtocol.Undefined;
                if(preferT0) {
                    prefPref |= SCard.SCardProtocol.SCARD_PROTOCOL_T0;
                }
                if(preferT1) {
                    prefPref |= SCard.SCardProtocol.SCARD_PROTOCOL_T1;
                }

                bool internOpened;
                int i;
                SCard.SCardErrorCode error = SCard.SCardErrorCode.SCARD_E_UNEXPECTED;
                // Up to five attempts. Only a sharing violation is retried, with sleeps of 45, 90,
                // 135, 180 and 225 ms after attempts 0 to 4, at most 675 ms in all. Success or any
                // other error ends the loop at once. The connection-context lock is held across
                // the sleeps, so other calls on this reader wait too.
                lock(outer.connectionContext) {
                    internOpened = false;
                    for(i = 0; i < 5 && !internOpened; i++) {
                        if(i > 0) {
                            BasicCardLogger.Instance.Log(BasicCardLogLevel.Reader,
                                "SCardConnect({0}) has failed with 0x{1:X}. Retry connect now.",
                                i - 1,
                                error);
                        }
                        error = SCard.Instance.SCardConnect(outer.connectionContext.Handle,      //Smart card context instance
                            outer.name,                   //reader name
                            share,                        //Exclusive or shared file access
                            prefPref,                     //which protocol does client prefer
                            out this.hScard,              //SCARDHANDLE
                            out protType);                //protocol currently in use

                        switch(error) {
                            case SCard.SCardErrorCode.SCARD_E_SHARING_VIOLATION:
                                Thread.Sleep((i + 1) * 45); //Retry connect...
                                break;
                            default:
                                internOpened = true;
                                break;
                        }

                    }
                }
                try {
                    // T is still 0 here because Setup has not run. Five consecutive sharing
                    // violations surface as swPcscReaderBusy. A CardReaderException resets the
                    // handle to invalid before being rethrown.
                    PcscReader.CheckPcscStatus(error, T, "SCardConnect");
                    // Registers the connection only after the connect succeeded. This replaces any
                    // earlier connection of this reader in the removal registry.
                    PcscReader.AddConnection(outer, this.hScard, OnRemove);
                } catch(CardReaderException excSchlecht) {
                    this.hScard = PcscContext.InvalidHandleValue;//Connection did not work
                    throw excSchlecht;
                }


                SCard.SCardCardState cardStatus;
                string[] readernames;               //Pcsc-Rueckgabe, erste Kart des MultiStringArrays
                byte[] atr;                         //Answer to reset - Pcsc-Rueckgabe

                // Reads the negotiated protocol and the ATR for Setup. pulled is cleared only
                // after Setup succeeds; a failure disconnects the handle and leaves the
                // connection marked pulled.
                try {
                    lock(outer.connectionContext) {
                        error = SCard.Instance.SCardStatus(this.hScard,       //Status von Kartenleser/Karte holen
                          out readernames,
                          out cardStatus,
                          out protType,
                          out atr);
                    }
                    PcscReader.CheckPcscStatus(error, T, "SCardStatus");

                    Setup(cardStatus, protType, atr);
                } catch {
                    lock(outer.connectionContext)
                        SCard.Instance.SCardDisconnect(this.hScard, SCard.SCardDisposition.SCARD_LEAVE_CARD);
                    this.hScard = PcscContext.InvalidHandleValue;
                    throw;
                }
                this.pulled = false;
            }



            /// <summary>
            /// This constructor is internal to this library. You must
            /// build instances of this class using PcscDevice.ConnectProcessorCard,
            /// or PcscSuperDevice.ConnectProcessorCard methods.
            /// </summary>
            /// <param name="hScard"></param>
            internal PcscConnection(IntPtr hScard, PcscReader outer)
            {
                // Adopted handles are treated as exclusive with no protocol preference;
                // preferences are filled in at the end from the protocol PC/SC reports.
                this.protinterface = new ProtocolInterface(this);
                this.outer = outer;
                this.pulled = true;
                this.shared = false;
                this.hScard = hScard;   	         //having successfully opened
                this.preferT0 = false;
                this.preferT1 = false;

                SCard.SCardCardState status;
                SCard.SCardProtocol protocol;
                string[] readernames;               //Pcsc-Rueckgabe, erste Kart des MultiStringArrays
                byte[] atr;                         //Answer to reset - Pcsc-Rueckgabe

                SCard.SCardErrorCode error;
                lock(outer.connectionContext) {
                    error = SCard.Instance.SCardStatus(this.hScard,       //Status von Kartenleser/Karte holen
                        out readernames,
                        out status,
                        out protocol,
                        out atr);
                }
                // The reader is renamed from the first name SCardStatus returns, so later polls of
                // the outer reader track the device behind the handle.
                PcscReader.CheckPcscStatus(error, T, "SCardStatus");
                //^Pcsc error handling

                this.outer.AssignName(readernames[0]);      //Kartenleser-Namen Umweg ueber API u.ä. zusammenbauen

                // Undefined throws through the default mapping (swPcscError), and Absent or
                // Present throws swNoCardInReader. Swallowed, Powered and Negotiable trigger a
                // warm reset that negotiates afresh, and Specific means a protocol is already set,
                // so Setup runs directly.
                switch(status) {
                    case SCard.SCardCardState.Undefined:
                        PcscReader.CheckPcscStatus(SCard.SCardErrorCode.SCARD_E_UNKNOWN_CARD, T, "SCardCardStatus");
                        break;
                    case SCard.SCardCardState.Absent:
                    case SCard.SCardCardState.Present:
                        PcscReader.CheckPcscStatus(SCard.SCardErrorCode.SCARD_E_NO_SMARTCARD, T, "SCardCardStatus");
                        break;
                    case SCard.SCardCardState.Swallowed:
                    case SCard.SCardCardState.Powered:
                    case SCard.SCardCardState.Negotiable:
                        // pulled must be cleared before Reset, whose CheckPulled would otherwise
                        // throw immediately.
                        this.pulled = false;
                        Reset(false);
                        break;
                    case SCard.SCardCardState.Specific:
                        Setup(status, protocol, atr);
                        this.pulled = false;
                        break;
                }
                // Taken from the protocol reported before any reset in the switch. ReAttach later
                // relies on these flags.
                if(protocol == SCard.SCardProtocol.SCARD_PROTOCOL_T0) {
                    preferT0 = true;
                }
                if(protocol == SCard.SCardProtocol.SCARD_PROTOCOL_T1) {
                    preferT1 = true;
                }
            }

            /// <summary>
            /// Registry callback for a removed card: disposes with the card left in place, then
            /// marks the entry disposed so it leaves the registry. Exceptions are swallowed so the
            /// status poll that detected the removal is not disturbed.
            /// </summary>
            private void OnRemove(OpenConnectionInfo info)
            {
                try {
                    this.Dispose();
                    info.Disposed = true;
                } catch(Exception) {
                }
            }


            /// <summary>
            /// Adapter for the protocol layer. The T=0 methods send raw bytes through
            /// InternDoCommandAndResponse with encryption bypassed, because DoCommandAndResponse
            /// has already encrypted the whole command. They lock connectionContext, which
            /// InternDoCommandAndResponse locks again on the same thread.
            /// </summary>
            internal class ProtocolInterface : ICardReaderProtocolInterface
            {
                PcscConnection outer;

                internal ProtocolInterface(PcscConnection outer)
                {
                    this.outer = outer;
                }

                #region ICardReaderProtocolInterface Member

                public byte[] ExchangeT0Type1(byte[] outval, int timeout)
                {
                    // Sends only CLA INS P1 P2 (four bytes), dropping P3. The card must answer
                    // with exactly SW1 SW2, or swT0Error is thrown.
                    byte[] ncout = new byte[4];
                    Array.Copy(outval, 0, ncout, 0, 4);
                    byte[] inval;
                    lock(outer.outer.connectionContext) {
                        inval = outer.InternDoCommandAndResponse(ncout, true);
                    }
                    if(inval.Length != 2) {
                        throw new CardReaderException(StatusWord.swT0Error);
                    }
                    return inval;
                }

                public byte[] ExchangeT0Incomming(byte[] outval, int timeout)
                {
                    // Length is P3 plus the 5-byte header. Example: outval[4] = 0x10 gives 21
                    // bytes, the 5 header bytes and 16 data bytes. outval must hold at least that
                    // many bytes for the copy to succeed. Only a bare two-byte status is accepted
                    // back.
                    byte[] ncout = new byte[(int)(outval[4]) + 5];
                    Array.Copy(outval, 0, ncout, 0, ncout.Length);
                    byte[] inval;
                    lock(outer.outer.connectionContext) {
                        inval = outer.InternDoCommandAndResponse(ncout, true);
                    }
                    if(inval.Length != 2) {
                        throw new CardReaderException(StatusWord.swT0Error);
                    }
                    return inval;
                }

                public byte[] ExchangeT0Outgoing(byte[] outval, int timeout)
                {
                    // Sends the 5-byte header alone. The whole response, data followed by the
                    // status bytes, is returned without a length check.
                    byte[] ncout = new byte[5];             //transparent transferred to card
                    Array.Copy(outval, 0, ncout, 0, 5);
                    byte[] inval;
                    lock(outer.outer.connectionContext) {
                        inval = outer.InternDoCommandAndResponse(ncout, true);
                    }
                    return inval;
                }

                /// <summary>
                /// Not supported with pcsc!
                /// </summary>
                /// <param name="outval"></param>
                /// <param name="outLen"></param>
                /// <param name="inval"></param>
                /// <param name="blockTimeout"></param>
                /// <param name="characterTimeout"></param>
                /// <returns></returns>
                public int ExchangeT1Blocks(byte[] outval, int outLen, byte[] inval, int blockTimeout, int characterTimeout)
                {
                    // PC/SC gives no access to T=1 blocks, so this path always reports
                    // swCardReaderError.
                    throw new CardReaderException(StatusWord.swCardReaderError);
                }

                /// <summary>
                /// Not supported by pcsc!
                /// </summary>
                /// <param name="outval"></param>
                /// <param name="blockTimeout"></param>
                /// <param name="characterTimeout"></param>
                /// <returns></returns>
                public byte[] ExchangeRawBlocks(byte[] outval, int blockTimeout, int characterTimeout)
                {
                    // Raw block exchange is likewise always refused with swCardReaderError.
                    throw new CardReaderException(StatusWord.swCardReaderError);
                }

                /// <summary>
                /// Not supported by pcsc!
                /// </summary>
                /// <param name="outval"></param>
                /// <param name="blockTimeout"></param>
                /// <param name="characterTimeout"></param>
                /// <returns></returns>
                public byte[] PtsRequest(byte[] outval, int blockTimeout, int characterTimeout)
                {
                    // PTS negotiation is done by PC/SC itself, so explicit requests always fail
                    // with swCardReaderError.
                    throw new CardReaderException(StatusWord.swCardReaderError);
                }

                /// <summary>
                /// Not supported by pcsc!
                /// </summary>
                public void GenerateParityError()
                {
                    // Always throws swCardReaderError.
                    throw new CardReaderException(StatusWord.swCardReaderError);
                }

                /// <summary>
                /// Not supported by pcsc!
                /// </summary>
                /// <param name="timeout"></param>
                public void WaitForSilence(int timeout)
                {
                }

                #endregion
            }




            #region Actual low level exchange

            /// <summary>
            /// Throws a CardReaderException iff the card is pulled (or resetted)
            /// </summary>
            private void CheckPulled()
            {
                // pulled is set on construction failure, during Reset and ReAttach, after a
                // swCardPulled transmit error, and after Dispose or Detach.
                if(this.pulled) {
                    throw new CardReaderException(StatusWord.swCardPulled);
                }
            }


            private void LogIo(bool directionOut, byte[] data, int length)
            {
            }


            /// <summary>
            /// Low level exchange (byte packages): Must also be suplied
            /// for T0 or T1 PTS exchanges. Hidden to outside world!
            /// </summary>
            /// <param name="apdu">Command to be transferres</param>
            /// <param name="noCrypt">set to true to bypass encryption</param>
            /// <returns>response package</returns>
            private byte[] InternDoCommandAndResponse(byte[] apdu, bool noCrypt)
            {
                // Byte-level wrapper: carries the connection's doNotLog into the command, then
                // flattens the response into an array two longer than r.Length, with the data
                // first and SW1, SW2 in the last two slots. Example: r.Length 3 gives a 5-byte
                // result whose bytes 3 and 4 are SW1 and SW2.
                CommandApdu c = new CommandApdu(apdu);
                c.DoNotLog = this.doNotLog;
                ResponseApdu r = InternDoCommandAndResponse(c, noCrypt);
                byte[] result = new byte[r.Length + 2];
                r.Data.CopyTo(result, 0);
                result[result.Length - 2] = (byte)r.SW1;
                result[result.Length - 1] = (byte)r.SW2;
                return result;
            }


            /// <summary>
            /// Low level exchange (object oriented): Hidden for outside world.
            /// </summary>
            /// <param name="cmd"></param>
            /// <param name="noCrypt"></param>
            /// <returns></returns>
            private ResponseApdu InternDoCommandAndResponse(CommandApdu cmd, bool noCrypt)
            {
                // Encryption applies only with a crypt object set and noCrypt false.
                // DoCommandAndResponse and the T=0 adapter methods always pass true.
                if(crypt != null && !noCrypt) {
                    cmd = crypt.EncryptCommand(cmd);
                }

                //for responses, receive buffer:
                byte[] recvBuff;
                // Receive buffer sized by the command: 65556 bytes when extended LE is requested,
                // otherwise 512.
                if(cmd.UseExtendedLE) {
                    recvBuff = new byte[65556];
                } else {
                    recvBuff = new byte[512];
                }
                int recvLength;

                // The level check is done once, so the command and its response are either both
                // traced or both skipped.
                bool trcFlag = outer.logger.LogThisLevel(BasicCardLogLevel.Reader);
                if(trcFlag) {
                    outer.logger.Log(BasicCardLogLevel.Reader, "{0} ({1})", cmd.ToString(), outer.Name);
                }

                SCard.SCardErrorCode error;
                IntPtr pciMemory;
                // The PCI structure follows the protocol object, which exists only after Setup saw
                // a non-empty ATR.
                if(this.protocol.GetT() == 0) {
                    pciMemory = SCard.Instance.SCARD_PCI_T0;
                } else {
                    pciMemory = SCard.Instance.SCARD_PCI_T1;
                }

                byte[] DataBuffer = cmd.Data;
                LogIo(true, DataBuffer, DataBuffer.Length);
                lock(outer.connectionContext) {
                    error = SCard.Instance.SCardTransmit(this.hScard,     //Handle to connection instance
                        pciMemory,                  //own protocol?
                        DataBuffer,                 //data buffer for outcoming data
                        IntPtr.Zero,                   //pci output constructs
                        recvBuff,                   //return buffer
                        out recvLength);            //length in return buffer
                }

                // swCardPulled, produced by the reset or inserted-card codes, marks the connection
                // pulled so later calls fail fast in CheckPulled. The exception is then rethrown
                // unchanged.
                try {
                    CheckPcscStatus(error, T, "SCardTransmit");//Pcsc error handling
                } catch(CommsException exex) {
                    if(exex.SW1SW2 == StatusWord.swCardPulled) {
                        this.pulled = true;
                    }
                    throw exex;
                }

                LogIo(false, recvBuff, recvLength);
                // Only the first recvLength bytes of the buffer form the response.
                ResponseApdu result = new ResponseApdu(recvBuff, recvLength);
                result.DoNotLog = cmd.DoNotLog;
                if(trcFlag) {
                    outer.logger.Log(BasicCardLogLevel.Reader, "{0} ({1})", result.ToString(), outer.Name);
                }
                if(crypt != null && !noCrypt) {
                    result = crypt.DecryptResponse(result);
                }
                return result;
            }

            #endregion

            #region ICardConnection Member

            /// <summary>
            /// Interface for exchanges inside the Pcsc library:
            /// The basic exchange method. Command and Response methodes are equivalent.
            /// </summary>
            /// <param name="cmd">The (encrypted) Command.</param>
            public ResponseApdu DoCommandAndResponse(CommandApdu cmd)
            {
                // Refuses a pulled connection and an invalid handle before anything is sent.
                CheckPulled();                              //No card ...
                if(PcscContext.InvalidHandleValue == this.hScard) {
                    throw new CardReaderException(StatusWord.swCardNotReset);
                }
            
                // Remembered so the byte-level exchanges the T=0 protocol makes on this command's
                // behalf log, or stay silent, the same way.
                this.doNotLog = cmd.DoNotLog;

                // Encryption and decryption happen once, here. Both send paths below bypass crypt
                // so the command is not encrypted twice.
                if(crypt != null) {
                    cmd = crypt.EncryptCommand(cmd);
                    // Applies only under T=0, and only to that exact CLA/INS pair after
                    // encryption.
                    if(this.protocol.GetT() == 0) {
                        //Special start T=0 encryption resulted in no LE byte
                        // see: Implementation Guidelines for Digital Signature Creation Applications V 3.4 
                        // Section 6.7.12 SetATR	
                        if((cmd.CLA == 0xc0) && (cmd.INS == 0x12)) {
                            cmd.DisableLE();
                        }
                    }
                }
                ResponseApdu result;
                // T=0 hands the bytes to the protocol object built in Setup, which drives the card
                // through ProtocolInterface. T=1 transmits the command object directly.
                if(this.protocol.GetT() == 0) {
                    byte[] inval = this.protocol.DoCommandAndResponse(cmd.Data);
                    result = new ResponseApdu(inval);
                } else {
                    result = this.InternDoCommandAndResponse(cmd, true);
                }

                if(crypt != null) {
                    result = crypt.DecryptResponse(result);
                }
                return result;
            }

            /// <summary>
            /// Returns the actually used T protocol for the reader connection (see ISO7816-3)
            /// </summary>
            /// <returns>The used T Protocol, note: T0 is also to be used for 
            /// asynchronous cards with no specific protocol selected
            /// </returns>
            public int Protocol
            {
                get
                {
                    // Reports 0 until Setup has built a protocol object, for example before any
                    // non-empty ATR was read.
                    if(protocol == null) {
                        return 0;
                    }
                    return (int)protocol.GetT();
                }
            }

            public ICommandAndResponseCrypt CommandAndResponseCrypt
            {
                get
                {
                    return this.crypt;
                }
                set
                {
                    this.crypt = value;
                }
            }

            public bool SupportsExtendedLength
            {
                get
                {
                    // True for any protocol other than T=0. Requires a protocol object, so it
                    // needs a prior Setup with a non-empty ATR.
                    return (0 != protocol.GetT());
                }
            }

            /// <summary>
            /// Resets the card connection to its status ... (cold reset/warm reset)
            /// </summary>
            /// <param name="coldreset">true to do a cold reset</param>
            public void Reset(bool coldreset)
            {
                // pulled is set before reconnecting, so any failure below leaves the connection
                // refused by CheckPulled. crypt is reset because the card's session starts over.
                CheckPulled();                              //Pulled cards
                this.pulled = true;
                if(crypt != null) {
                    crypt.Reset();
                }

                SCard.SCardShare share;
                if(this.Shared) {
                    share = SCard.SCardShare.SCARD_SHARE_SHARED;
                } else {
                    share = SCard.SCardShare.SCARD_SHARE_EXCLUSIVE;
                }

                SCard.SCardDisposition init;
                // Cold reset powers the card down and up; warm reset only resets it.
                if(coldreset) {
                    init = SCard.SCardDisposition.SCARD_UNPOWER_CARD;
                } else {
                    init = SCard.SCardDisposition.SCARD_RESET_CARD;
                }

                SCard.SCardErrorCode error;
                SCard.SCardProtocol protType;

                SCard.SCardProtocol prefPref;
                // Only a preference set through PreferedProtocol restricts the reset, and
                // PreferedProtocol 1 gives T1 only. Otherwise, including connections made with
                // both flags true, PC/SC may pick any protocol.
                if(preferedSet) {
                    if(1 == this.PreferedProtocol) {
                        prefPref = SCard.SCardProtocol.SCARD_PROTOCOL_T1;
                    } else {
                        prefPref = SCard.SCardProtocol.SCARD_PROTOCOL_T0;
                    }
                } else {
                    prefPref = SCard.SCardProtocol.SCARD_PROTOCOL_ANY;
                }

                SCard.SCardCardState status;
                byte[] atr;
                string[] readers;

                // Reconnect, transaction and status run under one lock so no other call on this
                // reader's context slips in between.
                lock(outer.connectionContext) {
                    error = SCard.Instance.SCardReconnect(hScard,                //Connection instance
                        share,                        //share mode
                        prefPref,                     //protocol preferences
                        init,                         //initialization
                        out protType);                //finally chosen protocol

                    //^Pcsc error handling
                    CheckPcscStatus(error, T, "SCardReconnect");

                    // If the connection was in a transaction it is begun again after the
                    // reconnect, so Locked stays true.
                    if(this.Locked) {
                        error = SCard.Instance.SCardBeginTransaction(this.hScard);     //"lock" operations (exclusive access)
                        //^Pcsc error handling
                        CheckPcscStatus(error, T, "SCardBeginTransaction");
                    }

                    error = SCard.Instance.SCardStatus(hScard,                   //Status auslesen
                        out readers,
                        out status,
                        out protType,
                        out atr);
                    //^Pcsc error handling
                    CheckPcscStatus(error, T, "SCardStatus");

                    // Setup runs again because the reset can change the ATR and the negotiated
                    // protocol.
                    Setup(status, protType, atr);

                    this.pulled = false;
                }
            }

            /// <summary>
            /// The interface's parameterless reset is a warm reset.
            /// </summary>
            void ICardConnection.Reset()
            {
                Reset(false);
            }

            /// <summary>
            /// Lock an ICC (Card Transaction)
            /// </summary>
            public void Lock()
            {
                // locked becomes true only after SCardBeginTransaction succeeds; Reset and Dispose
                // consult it.
                CheckPulled();                              //Pulled cards
                SCard.SCardErrorCode error;
                lock(outer.connectionContext) {
                    error = SCard.Instance.SCardBeginTransaction(this.hScard);     //"lock" operations (exclusive access)
                }
                //^Pcsc error handling
                CheckPcscStatus(error, T, "SCardBeginTransaction");

                this.locked = true;
            }

            /// <summary>
            /// Unlock the ICC (end of card transaction) with no card movement.
            /// </summary>
            public void Unlock()
            {
                // Ends the transaction leaving the card as it is. locked is cleared only on
                // success.
                CheckPulled();                              //Pulled cards
                SCard.SCardErrorCode error;
                lock(outer.connectionContext) {
                    error = SCard.Instance.SCardEndTransaction(this.hScard,       //"unlock" operation
                        SCard.SCardDisposition.SCARD_LEAVE_CARD);
                }
                //^Pcsc error handling
                CheckPcscStatus(error, T, "SCardEndTransaction");

                this.locked = false;
            }

            /// <summary>
            /// End Card Transaction with card movement:
            /// </summary>
            /// <param name="disposition">Disposition setting (see SCard docs)</param>
            public void Unlock(SCard.SCardDisposition disposition)
            {
                // Same as Unlock, with the caller choosing what happens to the card at the end of
                // the transaction.
                CheckPulled();                              //Pulled cards
                SCard.SCardErrorCode error;
                lock(outer.connectionContext) {
                    error = SCard.Instance.SCardEndTransaction(this.hScard, disposition);
                }
                CheckPcscStatus(error, T, "SCardEndTransaction");

                this.locked = false;
            }

            #endregion


            #region IDisposable Member

            /// <summary>
            /// Disposes this connection instance: Ends connection (Smart card handle,
            /// pcsc resources), and ends a card transaction (resuming the card). Sequential
            /// calls have no effect, if the connection has already been disposed.
            /// </summary>
            public void Dispose()
            {
                // The card stays powered; use Dispose(true) to power it down.
                Dispose(false);
            }

            /// <summary>
            /// Actual dispose method: The card can be optionally powered down.
            /// </summary>
            /// <param name="powerDown">true to power down card after usage</param>
            public void Dispose(bool powerDown)
            {
                // Does nothing once pulled is true, which also makes repeated calls harmless.
                // Otherwise it ends an open transaction, then disconnects with the same
                // disposition, invalidates the handle and marks the connection pulled. PC/SC
                // failures reach the caller as CardReaderException with the original status word.
                try {
                    SCard.SCardErrorCode error;
                    SCard.SCardDisposition disp;

                    if(powerDown) {
                        disp = SCard.SCardDisposition.SCARD_UNPOWER_CARD;
                    } else {
                        disp = SCard.SCardDisposition.SCARD_LEAVE_CARD;
                    }

                    lock(outer.connectionContext) {
                        if(!this.pulled) {
                            // A failed end of transaction, as after the card was pulled, is
                            // reported only after the disconnect has released the handle.
                            SCard.SCardErrorCode endError = SCard.SCardErrorCode.SCARD_S_SUCCESS;
                            if(this.locked) {
                                endError = SCard.Instance.SCardEndTransaction(this.hScard,
                                    disp);        //final card disposition
                            }
                            this.locked = false;

                            error = SCard.Instance.SCardDisconnect(this.hScard,       //Disconnect connection instance
                                disp);        //final card disposition
                            //^Pcsc error handling
                            CheckPcscStatus(error, T, "SCardDisconnect");
                            this.hScard = PcscContext.InvalidHandleValue;               //Set invalid for reinitialization
                            this.pulled = true;
                            CheckPcscStatus(endError, T, "SCardEndTransaction");
                        }
                    }
                } catch(CommsException ex) {
                    if(ex is CardReaderException) {
                        throw (CardReaderException)ex;
                    } else {
                        throw new CardReaderException(ex.SW1SW2);
                    }

                }
            }

            #endregion

            #region Properties

            /// <summary>
            /// Designates the card reader instance, the connection is built upon.
            /// </summary>
            public ICardReader CardReader
            {
                // Returns the reader this connection was built on.
                get { return outer; }
            }

            /// <summary>
            /// The atr of the inserted card.
            /// </summary>
            public Atr Atr
            {
                get { return atr; }
            }

            /// <summary>
            /// Determine, whether the card has been withdrawn (is unavailable
            /// now)
            /// </summary>
            public bool Pulled
            {
                get { return pulled; }
            }

            /// <summary>
            /// Determine, whether the connection has been opened shared or
            /// exclusive.
            /// </summary>
            public bool Shared
            {
                get { return shared; }
            }

            /// <summary>
            /// If true, the card is in a card transaction.
            /// </summary>
            public bool Locked
            {
                get { return locked; }
            }

            /// <summary>
            /// Raw SCARDHANDLE, which can be passed to PcscReader.Attach(IntPtr) to build another
            /// connection on it.
            /// </summary>
            public IntPtr HScard
            {
                get { return hScard; }
            }

            /// <summary>
            /// Like Dispose but with a caller-chosen disposition. It runs even when already pulled,
            /// and it keeps the hScard value rather than invalidating it. Afterwards pulled is
            /// true, so only ReAttach makes the connection usable again.
            /// </summary>
            public void Detach(SCard.SCardDisposition disposition)
            {
                SCard.SCardDisposition disp = disposition;


                try {
                    SCard.SCardErrorCode error;
                    lock(outer.connectionContext) {
                        if(this.locked) {
                            error = SCard.Instance.SCardEndTransaction(this.hScard,
                                disp);        //card disposition
                            //^Pcsc error handling
                            CheckPcscStatus(error, T, "SCardEndTransaction");
                        }
                        this.locked = false;

                        error = SCard.Instance.SCardDisconnect(this.hScard,       //Disconnect connection instance
                            disp);        //card disposition
                        //^Pcsc error handling
                        CheckPcscStatus(error, T, "SCardDisconnect");
                        this.pulled = true;

                    }
                } catch(CommsException ex) {
                    if(ex is CardReaderException) {
                        throw (CardReaderException)ex;
                    } else {
                        throw new CardReaderException(ex.SW1SW2);
                    }

                }
            }

            /// <summary>
            /// Reconnects the existing handle with a new share mode and initialisation. Protocol
            /// flags give T0|T1 when both are set and Undefined when neither is. Unlike Reset, a
            /// previous transaction is not restored: locked is cleared before reconnecting. pulled
            /// stays true if any step fails.
            /// </summary>
            public void ReAttach(SCard.SCardShare share, SCard.SCardDisposition init)
            {
                this.pulled = true;
                if(crypt != null) {
                    crypt.Reset();
                }
                if(SCard.SCardShare.SCARD_SHARE_SHARED == share) {
                    shared = true;
                } else {
                    shared = false;
                }
                SCard.SCardProtocol protType;

                SCard.SCardProtocol prefPref = SCard.SCardProtocol.Undefined;
                if(preferT0) {
                    prefPref |= SCard.SCardProtocol.SCARD_PROTOCOL_T0;
                }
                if(preferT1) {
                    prefPref |= SCard.SCardProtocol.SCARD_PROTOCOL_T1;
                }

                SCard.SCardErrorCode error;
                SCard.SCardCardState status;
                byte[] atr;
                string[] readers;

                lock(outer.connectionContext) {
                    locked = false;
                    error = SCard.Instance.SCardReconnect(hScard,                //Connection instance
                        share,                        //share mode
                        prefPref,                     //protocol preferences
                        init,                         //initialization
                        out protType);                //finally chosen protocol

                    //^Pcsc error handling
                    CheckPcscStatus(error, T, "SCardReconnect");

                    error = SCard.Instance.SCardStatus(hScard,                   //Get status
                        out readers,
                        out status,
                        out protType,
                        out atr);
                    CheckPcscStatus(error, T, "SCardStatus");
                    Setup(status, protType, atr);
                    this.pulled = false;
                }
            }
            #endregion


            #region Shared code

            /// <summary>
            /// Maps the negotiated protocol to T, throwing swCardReaderError for anything but T0 or
            /// T1. T is set even when no ATR came back. Only a non-empty ATR replaces atr and
            /// rebuilds the protocol object; an empty one nulls atr and leaves any earlier protocol
            /// object in place.
            /// </summary>
            protected void Setup(SCard.SCardCardState status, SCard.SCardProtocol protType, byte[] atr)
            {
                switch(protType) {  //Which protocol chosen?
                    case SCard.SCardProtocol.SCARD_PROTOCOL_T0:
                        T = 0;      //Card in T0, PTS set to default F and D
                        break;
                    case SCard.SCardProtocol.SCARD_PROTOCOL_T1:
                        T = 1;      //Card in T1, PTS set to negotiated -> Unknown
                                    //now
                        break;

                    default:               //None of the relevant protocols...
                        throw new CardReaderException(StatusWord.swCardReaderError);
                }
                if(atr!=null && atr.Length!=0) {

                    this.atr = new ProcessorCardAtr(atr);

                    protocol = ProcessorCards.Protocol.ProcessAtr(atr, T, true, this.protinterface);

                    //	Card answer-To-reset now successfully read 
                    BasicCardLogger.Instance.Log(BasicCardLogLevel.Reader,
                        "{0} ({1})", this.atr.ToString(), outer.ToString());

                } else {
                    this.atr = null;
                }
            }

            #endregion
        }
    }
}
