/*
 * Acts as a card reader whose card is a separate simulator process reached over a named pipe
 * chosen by COM port. Three named event semaphores, created or opened in the constructor, are
 * shared with that process, and the card-available one decides whether a card is there at all.
 * intGetCardState derives Absent, Present, PoweredUp or Pulled from that event plus whether the
 * pipe is open, always under critLock. intReset opens the pipe with a version handshake, requests
 * a reset and builds the ATR and Protocol. APDUs then go through the Protocol, which calls back
 * into the T=0/T=1 exchange methods; these end in ExchangeRawBlocks, SendMessage and
 * ReceiveMessage, which frame each message with a 4-byte length prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.IO.Pipes;


using BasicCard.Terminals.IPC;
using BasicCard.Framework;
using BasicCard.GenericCards;
using BasicCard.ProcessorCards;
using BasicCard.Logging;


namespace BasicCard.Terminals.VirtRdr
{
    using ZcIpcOperationTimedOut = BasicCard.Terminals.IPC.ZcIpcOperationTimedOut;

    internal class DebugPipeReader : ICardReader, BasicCard.ProcessorCards.ICardReaderProtocolInterface, IDisposable
    {
        /// <summary>
        /// Version of this reader, sent in the connect message; a simulator whose reply demands a
        /// newer reader than 7.28 is refused.
        /// </summary>
        const byte MajorVersion = 7;
        const byte MinorVersion = 28;

        /// <summary>
        /// Oldest simulator accepted: a connect reply reporting a version below 7.20 is refused in
        /// ConnectToVirtual.
        /// </summary>
        const byte CompatibleSoftwareMajorVersion = 7;
        const byte CompatibleSoftwareMinorVersion = 20;

        /// <summary>
        /// Client end of the pipe, set by ConnectToVirtual and nulled on disconnect, pull or
        /// simulator exit; whether it is null is what separates PoweredUp from Present and Pulled
        /// from Absent.
        /// </summary>
        private NamedPipeClientStream pipe;

        /// <summary>
        /// Signaled if a reader process wants to run.
        /// </summary>
        private EventSemaphore requestRunEvent;

        /// <summary>
        /// Reset if a reader process wants to run.
        /// </summary>
        private EventSemaphore requestPauseEvent;

        /// <summary>
        /// Signaled if an IC card is in the reader.
        /// </summary>
        private EventSemaphore eventCardAvail;

        /// <summary>
        /// Id of this process, sent to the simulator in the connect message.
        /// </summary>
        private int IFDProcessID;
        /// <summary>
        /// Simulator process id from the connect reply; ICCProcess is looked up from it and stays
        /// null if the lookup fails, which turns off exit detection in intGetCardState.
        /// </summary>
        private int ICCProcessID;

        private Process ICCProcess;

        /// <summary>
        /// Pipe name derived from the COM port; the three event names are derived the same way, so
        /// both processes on one port meet on the same objects.
        /// </summary>
        private string ipcName;

        private string requestRunName;

        private string requestPauseName;

        private string eventCardAvailName;

        /// <summary>
        /// The human readable name of the reader includiing the COM port.
        /// </summary>
        private string name;

        /// <summary>
        /// Last ATR read by intReset; cleared when the card goes Absent or Pulled, and filled on
        /// demand by the Atr getter.
        /// </summary>
        private Atr atr;

        private static BasicCardLogger logger = BasicCardLogger.Instance;

        // Note: always use the critLock lock to protect
        //       access to cardstate and cardChanged
        //       and to protect connect and disconnect
        private object critLock = new object();

        /// <summary>
        /// Last state computed by intGetCardState; the teardown there runs only when the newly
        /// computed state differs from this one.
        /// </summary>
        internal SmartCardState cardstate;

        /// <summary>
        /// True after a pull or absence, false once a card is seen present or powered again.
        /// </summary>
        internal bool cardChanged = true;

        /// <summary>
        /// Serializes Connect only; card state and pipe access use critLock instead.
        /// </summary>
        internal Object LockSync = new Object();

        /// <summary>
        /// Connections on this reader; the list is itself locked while each one is flagged as
        /// pulled.
        /// </summary>
        protected internal List<Connection> connections = new List<Connection>();

        protected CardReaderStatus status = new CardReaderStatus();

        // only one exclusive connection allowed or there are no card connections
        internal bool locked = false;

        /// <summary>
        /// Transmission protocol built from the ATR by intReset; null means the card has not been
        /// reset since the last connect, disconnect or pull.
        /// </summary>
        Protocol protocol;

        /// <summary>
        /// Set when Connect hands out an exclusive connection.
        /// </summary>
        internal bool exclusive;

        internal CardReaderObserver observer;

        /// <summary>
        /// Every name comes from the COM port, so for port 3 the reader is named DebugPN:COM3. Any
        /// failure while opening the events is reported as a single CardReaderException with
        /// swCardReaderError.
        /// </summary>
        public DebugPipeReader(int ComPort)
        {
            try
            {
                IFDProcessID = Process.GetCurrentProcess().Id;

                ipcName = SysNames.MakeIPCName(ComPort);
                requestRunName = SysNames.MakeICCRequestName(true, ComPort);
                requestPauseName = SysNames.MakeICCRequestName(false, ComPort);
                eventCardAvailName = SysNames.MakeICCAvailableName(ComPort);

                requestRunEvent = new EventSemaphore(requestRunName, Semaphore.Mode.CreateOrOpen, false, false);
                requestPauseEvent = new EventSemaphore(requestPauseName, Semaphore.Mode.CreateOrOpen, false, false);
                eventCardAvail = new EventSemaphore(eventCardAvailName, Semaphore.Mode.CreateOrOpen, false, false);

                name = String.Format("DebugPN:COM{0}", ComPort);
            }
            catch (Exception)
            {
                throw new CardReaderException(StatusWord.swCardReaderError);
            }
        }

        /// <summary>
        /// Called when the simulator process is gone: clears all three shared events, forgets the
        /// process and closes the pipe. The field is nulled before Dispose, so no other path sees a
        /// pipe that is being disposed. Because the card-available event is now false and the pipe
        /// null, the next state computed is CardAbsent.
        /// </summary>
        private void ResetConnectStateOnIccExit()
        {
            lock (critLock)
            {
                ICCProcessID = 0;
                ICCProcess = null;
                eventCardAvail.SetValue(false);
                requestPauseEvent.SetValue(false);
                requestRunEvent.SetValue(false);
                
                if (pipe != null)
                {
                    NamedPipeClientStream dispose = pipe;
                    pipe = null;
                    dispose.Dispose();
                }
            }
        }

        /// <summary>
        /// Marks every connection pulled, so its next command, reset or lock throws
        /// swCardPulled, and empties the list, so none of them holds the reader any more.
        /// </summary>
        internal void PullConnections()
        {
            lock (connections)
            {
                foreach (Connection c in connections)
                {
                    c.pulled = true;
                }
                connections.Clear();
            }
        }

        /// <summary>
        /// Drops the pipe and the protocol when the simulator is gone or silent, and refreshes
        /// the card state from that.
        /// </summary>
        private void DropPipe()
        {
            pipe.Dispose();
            pipe = null;
            protocol = null;
            cardstate = intGetCardState();
        }

        public override String ToString()
        {
            return name;
        }

        // ICardReader
        public CardType CardType    
        {
            get
            {
                return CardType.Processor;
            }
            // support only protocol cards
            set
            {
                if (value != CardType.Processor)
                {
                    throw new CardReaderException(StatusWord.swNotSupported);
                }
            }
        }

        // ICardReader
        public CardType DetectCardType()
        {
            return CardType.Processor;
        }

        /// <summary>
        /// Maps the availability event and the pipe to a state: available with pipe gives
        /// PoweredUp, available without pipe gives Present, pipe without availability gives Pulled,
        /// neither gives Absent. Only on a change to Absent or Pulled does it drop the ATR, close
        /// the pipe and flag every connection as pulled. Example: a powered card is removed, so the
        /// first call returns CardPulled and closes the pipe; the next call then sees neither and
        /// returns CardAbsent.
        /// </summary>
        private SmartCardState intGetCardState()
        {
            // Care Thredds!
            lock (critLock)
            {
                if (pipe != null)
                {
                    // reader connected to card
                    if (ICCProcess != null && ICCProcess.HasExited)
                    {
                        // our child icc exited, reset our connect state
                        ResetConnectStateOnIccExit();
                    }
                }


                SmartCardState state;

                // Availability is read once so the whole decision below uses one snapshot of it.
                bool avail = eventCardAvail.Value;

                if (avail)
                {
                    if (pipe != null)
                    {
                        state = SmartCardState.CardPoweredUp;
                    }
                    else
                    {
                        state = SmartCardState.CardPresent;
                    }
                }
                else if (pipe != null)
                {
                    state = SmartCardState.CardPulled;
                }
                else
                {
                    state = SmartCardState.CardAbsent;
                }

                // Present and PoweredUp only clear cardChanged, while Absent and Pulled run the
                // same teardown.
                if (state != cardstate)
                {
                    switch (state)
                    {
                        case SmartCardState.CardAbsent:
                            atr = null;
                            cardChanged = true;
                            if (pipe != null) pipe.Dispose();
                            pipe = null;
                            PullConnections();
                            break;
                        case SmartCardState.CardPresent:
                            cardChanged = false;
                            break;
                        case SmartCardState.CardPoweredUp:
                            cardChanged = false;
                            break;
                        case SmartCardState.CardPulled:
                            atr = null;
                            cardChanged = true;
                            if (pipe != null) pipe.Dispose();
                            pipe = null;
                            PullConnections();
                            break;
                    }

                    cardstate = state;
                }

                return cardstate;
            }
        }

        // ICardReader
        public CardReaderStatus Status
        {
            get
            {
                // Refreshing the state first also runs the pull teardown if the card has gone.
                SmartCardState state = intGetCardState();

                Boolean In = SmartCardState.CardPresent == state || SmartCardState.CardPoweredUp == state;

                status.CardInReader = In;

                // Shared access needs a card and either no connections or no lock; exclusive
                // access needs a card and no connections at all. Example: with one shared
                // connection and locked false, shared is true and exclusive false.
                Boolean shared = In &&
                    (
                      (connections.Count == 0) ||
                      !locked
                      );
                status.CardAvailableShared = shared;

                Boolean exclusive = In && connections.Count == 0;
                status.CardAvailableExclusive = exclusive;

                return status;
            }
        }

        // ICardReader
        public string Name
        {
            get
            {
                return name;
            }
        }

        // ICardReader
        public string TypeID
        {
            get
            {
                return "Virtual Pure .Net";
            }
        }

        public Atr Atr
        {
            get
            {
                // With no ATR and no open pipe, a card that is free for sharing is reset just to
                // read its ATR, skipping protocol setup, and then powered down again. Any failure
                // is swallowed, so the getter returns null instead of throwing.
                lock (critLock)
                {
                    if ((atr == null) && (pipe == null))
                    {
                        if (Status.CardAvailableShared)
                        {
                            try
                            {
                                try
                                {
                                    intReset(false, true);
                                }
                                finally
                                {
                                    DisconnectFromVirtual();
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                    return atr;
                }
            }
        }

        // ICardReader
        public ICardConnection Connect(bool shared)
        {
            // Protect from multithread acces!
            lock (LockSync)
            {
                // first check status
                CardReaderStatus Status = this.Status;

                // second check access
                if (shared && Status.CardAvailableShared ||
                !shared && Status.CardAvailableExclusive)
                {
                    // The status is checked first, then the mode asked for is matched against it;
                    // a card that is busy for that mode gives swReaderLocked.
                    Connection connection = new Connection(shared, this);
                    lock (connections) connections.Add(connection);
                    if (!shared) exclusive = true;
                    return connection;
                }
                else // throw the exception
                {
                    throw new CardReaderException(StatusWord.swReaderLocked);
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when Process.GetProcessById fails, for example because
        /// no process has that id.
        /// </summary>
        private Process GetProcessForId(int id)
        {
            try
            {
                return Process.GetProcessById(id);
            }
            catch (Exception)
            {
                // if the process id not found -> return null!
                return null;
            }
        }

        /// <summary>
        /// Precondition: no pipe open, else InvalidOperationException. It needs the card-available
        /// event, connects with a 500 ms limit, sends the version handshake and checks the reply
        /// both ways. On any failure the half-opened pipe is closed before the exception is
        /// rethrown. The finally block recomputes the state so it reads PoweredUp on success or
        /// falls back on failure.
        /// </summary>
        private void ConnectToVirtual()
        {
            lock (critLock)
            {
                if (pipe != null)
                {
                    throw new System.InvalidOperationException();
                }

                try
                {
                    try
                    {
                        // Clears any old protocol so that only a later reset sets a new one for
                        // this connection.
                        protocol = null;

                        if (!eventCardAvail.Value)
                        {
                            throw new CardReaderException(StatusWord.swNoCardInReader);
                        }

                        pipe = new NamedPipeClientStream(
                            ".",
                            ipcName,
                            PipeDirection.InOut,
                            PipeOptions.Asynchronous | PipeOptions.WriteThrough);

                        pipe.Connect(500);
                        pipe.ReadMode = PipeTransmissionMode.Byte;

                        { // send Connect Message
                            VirtualMessage m = ConnectMessage.CreateConnectMessage(
                                MajorVersion, MinorVersion,
                                CompatibleSoftwareMajorVersion, CompatibleSoftwareMinorVersion,
                                IFDProcessID);
                            SendMessage(m);
                        }

                        { // check Connect Message
                            // Passes 2000 ms as the block timeout for the handshake reply.
                            VirtualMessage m = ReceiveMessage(2000);
                            ConnectMessage cm = new ConnectMessage(m);

                            // Example: a simulator reporting 7.19 is too old for this reader and
                            // is refused.
                            if ((cm.MajorVersion < CompatibleSoftwareMajorVersion) ||
                                (cm.MajorVersion == CompatibleSoftwareMajorVersion &&
                                cm.MinorVersion < CompatibleSoftwareMinorVersion))
                            {
                                throw new CardReaderException(StatusWord.swCardReaderError);
                            }

                            // Example: a simulator that requires reader 7.30 or newer is refused,
                            // because this reader is 7.28.
                            if (cm.CompatibleSoftwareMajorVersion > MajorVersion ||
                                (cm.CompatibleSoftwareMajorVersion == MajorVersion &&
                                cm.CompatibleSoftwareMinorVersion > MinorVersion))
                            {
                                throw new CardReaderException(StatusWord.swCardReaderError);
                            }

                            ICCProcessID = cm.ProcessID;
                            ICCProcess = GetProcessForId(ICCProcessID);
                        }
                    }
                    catch(Exception e)
                    {
                        if (pipe != null) pipe.Dispose();
                        pipe = null;
                        throw e;   
                    }
                }
                finally
                {
                    cardstate = intGetCardState();
                }
            }
        }

        /// <summary>
        /// Powers the card down by telling the simulator, with no reply expected, and then closing
        /// the pipe. The message is sent only while the card is still available, and a failed send
        /// is ignored. With no pipe it only recomputes the state.
        /// </summary>
        private void DisconnectFromVirtual()
        {
            lock (critLock)
            {
                try
                {
                    if (pipe != null)
                    {
                        if (eventCardAvail.Value)
                        {
                            VirtualMessage m = new VirtualMessage(
                                VirtualReaderMessage.vrmPowerDownCall,
                                MessageFlags.NoReply);

                            try
                            {
                                SendMessage(m);
                            }
                            catch (Exception)
                            {
                                // don't care if this fails
                                // because the reader process has died
                            }
                        }

                        if (protocol != null)
                        {
                            protocol = null;
                        }

                        pipe.Dispose();
                        pipe = null;
                    }
                }
                finally
                {
                    cardstate = intGetCardState();
                }
            }
        }

        /// <summary>
        /// Precondition: pipe open. If availability is gone the card counts as pulled: pipe and
        /// protocol are dropped and swCardPulled is thrown before anything is written.
        /// WaitForPipeDrain blocks until the other end has read all the bytes.
        /// </summary>
        private void Send(byte[] sendData)
        {
            lock (critLock)
            {
                if (pipe == null)
                {
                    throw new System.InvalidOperationException();
                }

                if (!eventCardAvail.Value)
                {
                    // card has died!

                    DropPipe();

                    throw new CardReaderException(StatusWord.swCardPulled);
                }

                try
                {
                    pipe.Write(sendData, 0, sendData.Length);
                    pipe.Flush();
                    // Unix pipes are sockets, which cannot wait for the drain; Flush is the last step there.
                    if (Environment.OSVersion.Platform != PlatformID.Unix) pipe.WaitForPipeDrain();
                }
                catch (System.IO.IOException e)
                {
                    // An IOException on a disconnected pipe means the simulator has gone away, so
                    // it is reported as a pulled card; other IO errors propagate unchanged.
                    if (!pipe.IsConnected)
                    {
                        // our child icc exited, reset our connect state
                        ResetConnectStateOnIccExit();
                        cardstate = intGetCardState();
                        throw new CardReaderException(StatusWord.swCardPulled);
                    }
                    else
                    {
                        throw e;
                    }
                }
            }
        }

        /// <summary>
        /// Same preconditions and pull check as Send. It does a single Read of up to maxlength
        /// bytes and trims the result to what arrived, so it may be shorter than asked, or empty at
        /// end of stream; callers compare the length. Example: maxlength 4 with 3 bytes read gives
        /// a 3-byte array.
        /// </summary>
        private byte[] Receive(int maxlength, int timeoutMs)
        {
            lock (critLock)
            {
                if (pipe == null)
                {
                    throw new System.InvalidOperationException();
                }

                if (!eventCardAvail.Value)
                {
                    // card has died!

                    DropPipe();

                    throw new CardReaderException(StatusWord.swCardPulled);
                }

                byte[] receiveData = new byte[maxlength];

                IAsyncResult ar = pipe.BeginRead(receiveData, 0, receiveData.Length, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    DropPipe();
                    return new byte[0];
                }

                int rl = pipe.EndRead(ar);

                byte[] rdata;
                if (rl != receiveData.Length)
                {
                    // result does not fit exactly, reallocte it!
                    rdata = new byte[rl];
                    Array.Copy(receiveData, 0, rdata, 0, rdata.Length);
                }
                else
                {
                    rdata = receiveData;
                }

                return rdata;
            }
        }

        /// <summary>
        /// Power-down is the same as closing the simulator connection.
        /// </summary>
        internal void intPowerDownCard()
        {
            lock (critLock)
            {
                DisconnectFromVirtual();
            }
        }

        /// <summary>
        /// A cold reset first powers down, so a fresh connect and handshake follow; a warm reset
        /// reuses an open pipe. Without a pipe it connects if a card is available and otherwise
        /// throws swNoCardInReader. CommsException passes through unchanged; any other failure
        /// becomes swCardReaderError.
        /// </summary>
        internal void intReset(bool coldreset, bool noInitProtocol = false)
        {
            lock (critLock)
            {
                if (coldreset) intPowerDownCard();

                try
                {
                    if (pipe == null)
                    {
                        if (eventCardAvail.Value)
                        {
                            // card avail, so connect
                            ConnectToVirtual();
                        }
                        else
                        {
                            // eventCardAvailOff, so raise exception
                            throw new CardReaderException(StatusWord.swNoCardInReader);
                        }
                    }

                    VirtualMessage m = new VirtualMessage(VirtualReaderMessage.vrmResetCard, MessageFlags.ReplyRequested);
                    SendMessage(m);

                    // Running and Paused status messages can arrive before the answer and are
                    // skipped; a Response carries the ATR, a pull means no card, and anything else
                    // is an error.
                    while ( true )
                    {
                        VirtualMessage r = ReceiveMessage();

                        switch (r.VRM)
                        {
                            case VirtualReaderMessage.vrmRunning:
                            case VirtualReaderMessage.vrmPaused:
                                // nothing to do, just repeat
                                continue;

                            case VirtualReaderMessage.vrmCardPulled:
                                throw new CardReaderException(StatusWord.swNoCardInReader);

                            case VirtualReaderMessage.vrmResponse:
                                // copy data
                                byte[] data = r.IOData.ToArray();

                                // initialise protocol 
                                if (!noInitProtocol)
                                {
                                    // The protocol is built from the ATR; if it starts as T=0
                                    // while the card also offers T=1, a PTS exchange is run
                                    // through Protocol.Pts.
                                    protocol = Protocol.ProcessAtr(data, 255, true, this);

                                    if (protocol.GetT() == 0 && protocol.SupportsT1)
                                    {
                                        protocol = Protocol.Pts(protocol, 0);
                                    }
                                }

                                atr = new ProcessorCardAtr(data);
                                break;

                            default:
                                throw new CardReaderException(StatusWord.swCardReaderError);
                        }

                        // The break inside the switch only leaves the switch; this break ends the
                        // loop after a Response.
                        break;
                    }
                }
                catch (CommsException te)
                {
                    throw te;
                }
                catch (Exception)
                {
                    throw new CardReaderException(StatusWord.swCardReaderError);
                }

                // Only the Response path reaches here, so atr is set.
                logger.Log(BasicCardLogLevel.Reader, "{0} ({1})", atr.ToString(), Name);
            }
        }

        /// <summary>
        /// Needs a protocol from a previous reset, else swCardNotReset.
        /// Protocol.DoCommandAndResponse drives the exchange through the methods of this class, and
        /// the command's DoNotLog flag is carried over to the response. CommsException passes
        /// through; other failures become swCardReaderError.
        /// </summary>
        internal ResponseApdu intDoCommandAndResponse(CommandApdu cmd)
        {
            byte[] rData;

            try
            {
                lock (critLock)
                {
                    if (protocol == null)
                    {
                        throw new CardReaderException(StatusWord.swCardNotReset);
                    }

                    logger.Log(BasicCardLogLevel.Reader, "{0} ({1})", cmd.ToString(), Name);

                    rData = protocol.DoCommandAndResponse(cmd.Data);

                    ResponseApdu rapdu = new ResponseApdu(rData);
                    rapdu.DoNotLog = cmd.DoNotLog;

                    logger.Log(BasicCardLogLevel.Reader, "{0} ({1})", rapdu.ToString(), Name);
                    return rapdu;
                }
            }
            catch (CommsException e)
            {
                throw e;
            }
            catch (Exception)
            {

                // return the SW from the card
                throw new CardReaderException(StatusWord.swCardReaderError);
            }
        }

        /// <summary>
        /// Returns 1 while no protocol is set, otherwise the T value of the protocol.
        /// </summary>
        internal int intGetProtocol()
        {
            lock (critLock)
            {
                if (protocol == null)
                {
                    return 1;
                }

                return protocol.GetT();
            }
        }

        internal Atr intGetATR()
        {
            return atr;
        }


        // Default-Handler...

        // ICardReader
        public CardReaderObserver Observer
        {
            get
            {
                return observer;
            }
        }

        // BasicCard.ProcessorCards.ICardReaderProtocolInterface
        public byte[] ExchangeT0Type1(byte[] outval, int timeout)
        {
            // Case with no data either way: the four header bytes are sent with a zero fifth byte.
            // A 3-byte reply must start with outval[1] (ignoring bit 0), which is dropped; the
            // remaining two bytes must have a high nibble of 6 or 9. Example: outval[1] A4 and
            // reply A4 90 00 give 90 00; a 2-byte reply 6A 82 is returned as it is; anything else
            // is swT0Error.
            byte[] rdata = new byte[5];
            byte cla = outval[1];

            System.Array.Copy(outval, rdata, 4);
            rdata[4] = 0;

            rdata = ExchangeRawBlocks(rdata, timeout, timeout);

            int rlen = rdata.Length;
            // An empty reply gives proc 0, which fails the status check below.
            int proc = (rlen < 1) ? 0 : rdata[0];

            if (rlen == 3)
            {
                if (((proc ^ cla) & 0xFE) != 0)
                {
                    throw new CardException(StatusWord.swT0Error);
                }

                for (int i = 0; i < rlen - 1; i++)
                {
                    rdata[i] = rdata[i + 1];
                }

                rlen--;
                proc = rdata[0];
            }
            // Keeps only the high nibble, so any 0x6X or 0x9X first byte counts as a status byte.
            proc &= 0xF0;

            if (rlen == 2 && (proc == 0x60 || proc == 0x90))
            {
                byte[] bData = new byte[2];
                bData[0] = rdata[0];
                bData[1] = rdata[1];
                return bData;
            }

            throw new CardException(StatusWord.swT0Error);
        }

        // BasicCard.ProcessorCards.ICardReaderProtocolInterface
        public byte[] ExchangeT0Incomming(byte[] outval, int timeout)
        {
            // Case with data to the card: outval[4] is the data length and the data starts at
            // outval[5]. If the header reply is one byte matching outval[1] (ignoring bit 0), the
            // data is sent and exactly two status bytes must come back; otherwise the header reply
            // itself must be a 2-byte status. Example: length 3 and reply A4 mean 3 bytes are
            // sent, and 90 00 is returned.
            byte[] rdata;
            byte cla = outval[1];
            byte outValue = (byte)(outval[4] & 0x00FF);

            // 1st: Send Command
            rdata = new byte[5];
            System.Array.Copy(outval, rdata, 5);
            rdata = ExchangeRawBlocks(rdata, timeout, timeout);

            int rlen = rdata.Length;
            byte proc = rdata[0];

            // Send Data
            if (((proc ^ cla) & 0xFE) == 0)
            {
                if (rlen != 1)
                {
                    throw new CardException(StatusWord.swT0Error);
                }

                // The second reply has already been checked to be 2 bytes, so the final status
                // check applies to it.
                rlen = 2;

                rdata = new byte[outValue];
                System.Array.Copy(outval, 5, rdata, 0, outValue);

                rdata = ExchangeRawBlocks(rdata, timeout, timeout);

                if (rdata.Length != 2)
                {
                    throw new CardException(StatusWord.swT0Error);
                }

                proc = rdata[0];
            }

            proc &= 0xF0;


            if (rlen == 2 && (proc == 0x60 || proc == 0x90))
            {
                return rdata;
            }

            throw new CardException(StatusWord.swT0Error);
        }

        // BasicCard.ProcessorCards.ICardReaderProtocolInterface
        public byte[] ExchangeT0Outgoing(byte[] outval, int timeout)
        {
            // Case with data from the card: outval[4] gives the expected length, with 0 meaning
            // 256. The simulator returns everything in one block: a byte matching outval[1], the
            // data, then two status bytes. Example: outval[1] C0, length 2 and reply C0 11 22 90
            // 00 give 11 22 90 00; a reply that does not start with the matching byte must be a
            // bare 2-byte status such as 6C 10.
            byte[] rdata;
            byte cla = outval[1];

            int outLen = outval[4] == 0 ? 256 : outval[4];

            rdata = new byte[5];
            System.Array.Copy(outval, rdata, 5);
            rdata = ExchangeRawBlocks(rdata, timeout, timeout);

            if (rdata == null || rdata.Length < 2)
            {
                throw new CardException(StatusWord.swT0Error);
            }

            int rlen = rdata.Length;
            byte proc = rdata[0];

            List<byte> rbuf = new List<byte>();

            // Send Data
            if (((proc ^ cla) & 0xFE) == 0)
            {
                if (rlen < outLen + 1)
                {
                    throw new CardException(StatusWord.swT0Error);
                }

                for (int i = 0; i < outLen; i++)
                {
                    rbuf.Add(rdata[i + 1]);
                }

                // After removing the matching byte and the data, exactly two status bytes must be
                // left.
                rlen -= outLen + 1;

                for (int i = 0; i < rlen; i++)
                {
                    rdata[i] = rdata[i + outLen + 1];
                }

                proc = rdata[0];
            }

            proc &= 0xF0;

            if (rlen == 2 && (proc == 0x60 || proc == 0x90))
            {
                rbuf.Add(rdata[0]);
                rbuf.Add(rdata[1]);
                return rbuf.ToArray();
            }

            throw new CardException(StatusWord.swT0Error);
        }


        // BasicCard.ProcessorCards.ICardReaderProtocolInterface
        public int ExchangeT1Blocks(byte[] outval, int outLen, byte[] inval, int blockTimeout, int characterTimeout)
        {
            // Only the first outLen bytes are sent, copied when the array is longer. The reply is
            // copied into inval, which must be large enough to hold it, and its length is
            // returned; a null reply counts as 0 bytes.
            byte[] send = outval;

            if (outval.Length != outLen)
            {
                send = new byte[outLen];

                for (int i = 0; i < outLen; i++)
                {
                    send[i] = outval[i];
                }
            }

            byte[] recv = ExchangeRawBlocks(send, blockTimeout, characterTimeout);

            if (recv == null)
            {
                recv = new byte[0];
            }

            for (int i = 0; i < recv.Length; i++)
            {
                inval[i] = recv[i];
            }

            return recv.Length;
        }


        // BasicCard.ProcessorCards.ICardReaderProtocolInterface
        public byte[] ExchangeRawBlocks(byte[] outval, int blockTimeout, int characterTimeout)
        {
            // Requires a freshly computed PoweredUp state, else swCardNotReset. It sends the block
            // as card data with a reply requested, then skips Running/Paused messages until a
            // Response or an error. A pull refreshes the state and sets cardChanged before
            // swCardPulled. CommsException passes through; other failures become
            // swCardReaderError.
            byte[] recvData;

            try
            {

                lock (critLock)
                {
                    // Check the card-state first
                    cardstate = intGetCardState();

                    if (cardstate != SmartCardState.CardPoweredUp)
                    {
                        throw new CardReaderException(StatusWord.swCardNotReset);
                    }

                    VirtualMessage m1 = new VirtualMessage(
                        VirtualReaderMessage.vrmCommand,
                        MessageFlags.ReplyRequested,
                        outval);

                    SendMessage(m1);

                    VirtualMessage result;

                    while ( true )
                    {
                        result = ReceiveMessage();

                        switch (result.VRM)
                        {
                            case VirtualReaderMessage.vrmRunning:
                            case VirtualReaderMessage.vrmPaused:
                                continue;

                            case VirtualReaderMessage.vrmCardNotReset:
                                throw new CardReaderException(StatusWord.swCardNotReset);

                            case VirtualReaderMessage.vrmCardPulled:
                                cardstate = intGetCardState();
                                cardChanged = true;
                                throw new CardReaderException(StatusWord.swCardPulled);

                            case VirtualReaderMessage.vrmResponse:
                                // continue below
                                break;

                            default:
                                throw new CardReaderException(StatusWord.swCardReaderError);
                        }

                        break;
                    }

                    // For T=0, leading 0x60 bytes (the T=0 NULL procedure byte) are dropped.
                    // Example: 60 60 90 00 is returned as 90 00.
                    int po = 0;
                    if (protocol.GetT() == 0)
                    {
                        // Hack: correct T0 1st byte ERROR-state ...
                        for (; po < result.IOLength; po++)
                            if (result.IOData[po] != 0x60) break;
                    }

                    recvData = new byte[result.IOLength-po];
                    Array.Copy(result.IOData.ToArray(), po, recvData, 0, result.IOLength-po);
                }
            }
            catch (CommsException te)
            {
                throw te;
            }
            catch (Exception)
            {
                throw new CardReaderException(StatusWord.swCardReaderError);
            }

            return recvData;
        }

        /// <summary>
        /// PTS bytes are relayed to the simulator like any other block.
        /// </summary>
        public byte[] PtsRequest(byte[] outval, int blockTimeout, int characterTimeout)
        {
            return ExchangeRawBlocks(outval, blockTimeout, characterTimeout);
        }

        // BasicCard.ProcessorCards.ICardReaderProtocolInterface
        public void GenerateParityError()
        {
        }

        /// <summary>
        /// Only flushes the pipe when one is open; a failed flush is ignored.
        /// </summary>
        public void WaitForSilence(int timeout)
        {
            lock (critLock)
            {
                try
                {
                    if (pipe != null) pipe.Flush();
                    return;
                }
                catch (Exception)
                {

                    // don't care if the flush fails
                }
            }
        }

        /// <summary>
        /// Frames a message as a 4-byte little-endian length followed by the 8-byte header and the
        /// data. Example: 3 data bytes make a 15-byte buffer whose prefix is 11 (0B 00 00 00). A
        /// CardReaderException from Send, such as a pull, passes unchanged; other failures become
        /// ZcIpcTransmissionFailed.
        /// </summary>
        private void SendMessage(VirtualMessage m)
        {
            lock (critLock)
            {
                try
                {
                    byte[] bytes = VirtualMessage.ConvertToBinary(m, 4);
                    NativeTool.CopyIntNative(bytes.Length - 4, bytes, 0);

                    Send(bytes);
                }
                catch (CardReaderException re)
                {
                    throw re;
                }
                catch (Exception e)
                {
                    throw new ZcIpcTransmissionFailed("Send message failed!", e);
                }
            }
        }

        /// <summary>
        /// Reads the 4-byte length, accepts only 8 to 8+65535, then reads exactly that many bytes
        /// and parses them. Any short read is reported as a timeout. ZcIpcException types pass
        /// unchanged; anything else becomes ZcIpcUnexpectedSystemError.
        /// </summary>
        private VirtualMessage ReceiveMessage(int blocktimeoutMs = -1)
        {
            lock (critLock)
            {
                // solve lock up in WaitForPipeDrain
                // for bad IFD receivers
                try
                {
                    byte[] rlength = Receive(4, blocktimeoutMs);

                    if (rlength.Length != 4)
                    {
                        throw new ZcIpcOperationTimedOut("Receive message timed out! No message!");
                    }

                    int length = NativeTool.ParseNativeInt(rlength, 0);

                    if (length < VirtualMessage.HeaderLength ||
                        length > VirtualMessage.HeaderLength + UInt16.MaxValue)
                    {
                        throw new System.IO.InvalidDataException("Receive message failed! Invalid message length!");
                    }

                    // The body timeout argument grows with the size: 11 bytes give 11*50+200 = 750
                    // ms.
                    byte[] rbytes = Receive(length, length * 50 + 200);

                    if (rbytes.Length != length)
                    {
                        throw new ZcIpcOperationTimedOut("Receive message timed out! Data not send in time!");
                    }

                    return VirtualMessage.ParseBinary(rbytes, 0, length);
                }
                catch (ZcIpcException be)
                {
                    throw be;
                }
                catch (Exception e)
                {
                    throw new ZcIpcUnexpectedSystemError("Receive message failed!", e);
                }
            }
        }

        /// <summary>
        /// Powers the card down and closes the pipe before releasing the three shared events, since
        /// the disconnect still reads the availability event.
        /// </summary>
        public void Dispose()
        {

            lock (critLock)
            {
                DisconnectFromVirtual();

                eventCardAvail.Dispose();
                requestRunEvent.Dispose();
                requestPauseEvent.Dispose();
            }
        }
    }
}
