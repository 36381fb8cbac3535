/*
 * Wraps one PC/SC smart-card reader and the card connections opened through it. PcscReader polls
 * the reader's state with SCardGetStatusChange on its own status context. It opens PcscConnection
 * objects that make their native calls on a second context, and every one of those calls locks
 * that connectionContext. A connection gets a handle from SCardConnect or adopts an existing one,
 * reads the ATR with SCardStatus, and Setup builds a Protocol object from it. T=0 commands go
 * through that Protocol, backed by the nested ProtocolInterface's raw transmits, while T=1
 * commands are sent straight to SCardTransmit. CheckPcscStatus turns PC/SC return codes into
 * exceptions, and PcscReaderFactory keeps a name-to-reader map that creates each reader once, on
 * first request.
 */
using System;
using System.Collections;
using QuateDex.Native;
using BasicCard.ProcessorCards;
using BasicCard.GenericCards;
using BasicCard.Logging;

namespace BasicCard.Terminals.Pcsc
{
  //------------------------------------------------------------
  /// <summary>
  /// A PCSC reader. Can connect to cards. Supports software crypto.
  /// </summary>
  [CLSCompliant(true)]
  public class PcscReader : MarshalByRefObject, ICardReader
  {
    //------------------------------------------------------------
    /// <summary>
    /// Connection to a card in a pcsc reader
    /// </summary>
    internal class PcscConnection : IPcscConnection, IProcessorCardConnection
    {
      /// <summary>
      /// Adapter handed to Protocol.ProcessAtr that exposes raw T=0 exchanges over the owning
      /// connection's handle; only the three T0 methods talk to the card.
      /// </summary>
      internal class ProtocolInterface : ICardReaderProtocolInterface
      {
        /// <summary>
        /// Owning connection; its hScard is the handle used, and its reader's connectionContext is
        /// the lock shared with every other native call on this reader.
        /// </summary>
        private PcscConnection outer;

        internal ProtocolInterface(PcscConnection outer) 
        { 
          this.outer = outer; 
        }
      
        /// <summary>
        /// Case-1 exchange: only the 4 header bytes of outval are sent, followed by a P3 of zero.
        /// For example, CLA INS P1 P2 becomes the 5-byte APDU CLA INS P1 P2 00. Exactly two status
        /// bytes must come back, otherwise swT0Error is thrown.
        /// </summary>
        public byte[] ExchangeT0Type1(byte[] outval, int timeout)
        {
          byte[] apdu = new byte[5];
          System.Array.Copy(outval, 0, apdu, 0, 4);
          apdu[4] = 0;

          SCard.SCardErrorCode res;
          byte[] inbuf = new byte[2];
          int inlen;
          // Serialises this transmit with connects, resets, transactions and other transmits on
          // the same reader.
          lock (outer.outer.connectionContext)
            res = SCard.Instance.SCardTransmit(outer.hScard, SCard.Instance.SCARD_PCI_T0, apdu, IntPtr.Zero, inbuf, out inlen);
          PcscReader.CheckPcscStatus(res, 0, "SCardTransmit");
          if(inlen != 2)
            throw new CardReaderException(StatusWord.swT0Error);

          return inbuf;
        }

        /// <summary>
        /// Incoming-data exchange: P3 (outval[4]) is the number of data bytes after the 5-byte
        /// header. For example, P3 = 0x10 gives a 21-byte APDU. outval must hold at least P3 + 5
        /// bytes or Array.Copy throws, and the card must answer with exactly two status bytes.
        /// </summary>
        public byte[] ExchangeT0Incomming(byte[] outval, int timeout)
        {
          byte[] apdu = new byte[outval[4] + 5];
          System.Array.Copy(outval, 0, apdu, 0, apdu.Length);

          SCard.SCardErrorCode res;
          byte[] inbuf = new byte[2];
          int inlen;
          lock (outer.outer.connectionContext)
            res = SCard.Instance.SCardTransmit(outer.hScard, SCard.Instance.SCARD_PCI_T0, apdu, IntPtr.Zero, inbuf, out inlen);
          PcscReader.CheckPcscStatus(res, 0, "SCardTransmit");
          if(inlen != 2)
            throw new CardReaderException(StatusWord.swT0Error);

          return inbuf;
        }

        /// <summary>
        /// Outgoing-data exchange: the 5-byte header is sent as is, P3 being the length the card is
        /// asked to return. The reply, up to 512 bytes, is trimmed to its real length; no length
        /// check is made here.
        /// </summary>
        public byte[] ExchangeT0Outgoing(byte[] outval, int timeout)
        {
          byte[] apdu = new byte[5];
          System.Array.Copy(outval, 0, apdu, 0, 5);

          byte[] inbuf = new byte[512];
          SCard.SCardErrorCode res;
          int inlen;
          lock (outer.outer.connectionContext)
            res = SCard.Instance.SCardTransmit(outer.hScard, SCard.Instance.SCARD_PCI_T0, apdu, IntPtr.Zero, inbuf, out inlen);
          PcscReader.CheckPcscStatus(res, 0, "SCardTransmit");

          // Copies only the inlen bytes actually received, so callers never see the unused tail of
          // the 512-byte buffer.
          byte[] outbuf = new byte[inlen];
          System.Array.Copy(inbuf, 0, outbuf, 0, inlen);
          return outbuf;
        }
        
        /// <summary>
        /// T=1 block exchange, raw blocks, PTS and parity-error generation are not offered through
        /// this interface; each of these four methods throws swCardReaderError.
        /// </summary>
        public int ExchangeT1Blocks(byte[] outval, int outLen, byte[] inval, int blockTimeout, int characterTimeout)
        {
          throw new CardReaderException(StatusWord.swCardReaderError);
        }
        
        public byte[] ExchangeRawBlocks(byte[] outval, int blockTimeout, int characterTimeout)
        {
          throw new CardReaderException(StatusWord.swCardReaderError);
        }
        
        public byte[] PtsRequest(byte[] outval, int blockTimeout, int characterTimeout)
        {
          throw new CardReaderException(StatusWord.swCardReaderError);
        }

        public void GenerateParityError()
        {
          throw new CardReaderException(StatusWord.swCardReaderError);
        }

        /// <summary>
        /// Returns at once without touching the card.
        /// </summary>
        public void WaitForSilence(int timeout)
        {
        }
      }

      /// <summary>
      /// Optional command/response crypto. DoCommandAndResponse encrypts every command but decrypts
      /// responses only on the T=1 path; Reset and ReAttach call its Reset.
      /// </summary>
      internal BasicCard.ProcessorCards.ICommandAndResponseCrypt crypt = null;

      /// <summary>
      /// Equals PcscContext.InvalidHandleValue while unconnected or after a failed connect;
      /// DoCommandAndResponse throws swCardNotReset in that state.
      /// </summary>
      internal IntPtr hScard; // handle on pcsc card

      internal bool shared;
      /// <summary>
      /// True whenever the connection is not usable: during construction, during Reset and
      /// ReAttach, after Dispose or Detach, and after a transmit reports card removal. CheckPulled
      /// throws swCardPulled while it is set.
      /// </summary>
      internal bool pulled;
      /// <summary>
      /// Mirrors an open PC/SC transaction started by Lock. Reset begins a new one after
      /// reconnecting, and Dispose and Detach end it.
      /// </summary>
      internal bool locked = false;

      internal ProcessorCardAtr atr;
      internal Protocol protocol;
      internal ProtocolInterface protinterface;

      /// <summary>
      /// 0 or 1 as chosen by Setup; passed to CheckPcscStatus so a protocol mismatch maps to the
      /// matching T0 or T1 error. It is 0 until Setup runs.
      /// </summary>
      internal int T;
      internal CardReaderStatus status = new CardReaderStatus();

      internal PcscReader outer;

      /// <summary>
      /// Protocols offered to SCardConnect and SCardReconnect in ReAttach; the handle-based
      /// constructor derives them from the protocol already active.
      /// </summary>
      private bool preferT0, preferT1; // prefer this protocol

      //------------------------------------------------------------
      /// <summary>
      /// Create a new connection to a smartcard
      /// </summary>
      /// <param name="shared">wether to share the reader</param>
      /// <param name="outer">the pcsc reader</param>
      internal PcscConnection(bool shared, PcscReader outer)
        : this(shared, true, true, outer)
      {
      }

      
      /// <summary>
      /// Connects to the named reader, then reads card status and calls Setup. A failed connect
      /// invalidates the handle and rethrows. A failure in SCardStatus or Setup disconnects with
      /// Leave, invalidates the handle and rethrows. pulled is cleared only when every step
      /// succeeded.
      /// </summary>
      internal PcscConnection(bool shared, bool preferT0, bool preferT1, PcscReader outer)
      {
        protinterface = new ProtocolInterface(this);
        this.outer = outer;

        pulled = true;
        this.shared = shared;

        hScard = PcscContext.InvalidHandleValue;

        this.preferT0 = preferT0;
        this.preferT1 = preferT1;

        SCard.SCardShare sharing;
        // Reads the Shared property, which returns the shared field assigned a few lines above, so
        // that assignment must stay first.
        if( this.Shared )
          sharing = SCard.SCardShare.Shared;
        else
          sharing = SCard.SCardShare.Exclusive;
        
        SCard.SCardErrorCode res;

        SCard.SCardProtocol acProt = 0;
        // With both preferences true, as the two-argument constructor passes, the mask is T0|T1
        // and the reader picks the protocol; with both false it stays 0.
        if (preferT0)
          acProt |= SCard.SCardProtocol.T0;
        if (preferT1)
          acProt |= SCard.SCardProtocol.T1;

        SCard.SCardProtocol activeProt;

        // outer.name must already be set (constructor or AssignName), because it names the reader
        // SCardConnect opens.
        lock(outer.connectionContext)
          res = SCard.Instance.SCardConnect(outer.connectionContext.Handle, outer.name, sharing, acProt, out hScard, out activeProt);

        try
        {
          // T is still 0 here, so a protocol mismatch at connect time is reported as a T=0 error.
          PcscReader.CheckPcscStatus(res, T, "SCardConnect"); 
        }
        catch(CardReaderException e)
        {
          hScard = PcscContext.InvalidHandleValue;
          throw e;
        }

        SCard.SCardCardState cardstat;
        string[] lpReaderName;
        byte[] atrBytes;

        try
        {
        lock(outer.connectionContext)
          res = SCard.Instance.SCardStatus(hScard, 
                                              out lpReaderName, 
                                              out cardstat, 
                                              out activeProt, 
                                              out atrBytes);

        PcscReader.CheckPcscStatus(res, T, "SCardStatus"); 
        
        // Setup throws for any active protocol other than T0 or T1, which lands in the catch
        // below.
        Setup(cardstat, activeProt, atrBytes);
        }
        catch
        {
          // The disconnect result is ignored so that the original exception, not a cleanup error,
          // reaches the caller.
          lock(outer.connectionContext)
            SCard.Instance.SCardDisconnect(hScard, SCard.SCardDisposition.Leave);
          hScard = PcscContext.InvalidHandleValue;
          throw;
        }
        pulled = false;
      }

      //------------------------------------------------------------
      /// <summary>
      /// Create a new connection to a smartcard from an existing handle
      /// </summary>
      /// <param name="hScard">the native pcsc card handle</param>
      /// <param name="outer">the pcsc reader</param>
      internal PcscConnection(IntPtr hScard, PcscReader outer)
      {
        // Adopts a handle that is already connected: no SCardConnect is made, the reader is
        // renamed to what SCardStatus reports, and the card is set up according to its state.
        protinterface = new ProtocolInterface(this);
        this.outer = outer;

        pulled = true;
        shared = false;

        this.hScard = hScard;

        preferT0 = false;
        preferT1 = false;

        SCard.SCardCardState cardstat;
        string[] lpReaderName;
        byte[] atrBytes;

        SCard.SCardErrorCode res;
        SCard.SCardProtocol activeProt;

        lock(outer.connectionContext)
          res = SCard.Instance.SCardStatus(this.hScard, 
            out lpReaderName, 
            out cardstat, 
            out activeProt, 
            out atrBytes);

        // A failed status query throws with pulled still true and the adopted handle left as is.
        PcscReader.CheckPcscStatus(res, T, "SCardStatus"); 
        // Renames the shared reader object to the first reader name returned for this handle; an
        // empty name array would throw here.
        outer.AssignName(lpReaderName[0]);

        // Absent throws swNoCardInReader. Negotiable and Swallowed throw a PcscException with
        // swPcscError, because POWERED_OFF has no case of its own in CheckPcscStatus. Unpowered,
        // Specific and Unknown get a warm reset, Powered is set up from the current ATR, and any
        // other state leaves pulled true.
        switch(cardstat)
        {
          case SCard.SCardCardState.Absent:
            PcscReader.CheckPcscStatus(SCard.SCardErrorCode.PCSCE_NO_SMARTCARD, T, "SCardCardStatus");
            break;
          case SCard.SCardCardState.Negotiable:
          case SCard.SCardCardState.Swallowed:
            PcscReader.CheckPcscStatus(SCard.SCardErrorCode.PCSCE_POWERED_OFF, T, "SCardCardStatus");
            break;
          case SCard.SCardCardState.Unpowered:
          case SCard.SCardCardState.Specific:
          case SCard.SCardCardState.Unknown:
            // pulled must be cleared before Reset, which begins with CheckPulled and would
            // otherwise throw swCardPulled.
            pulled = false;
            Reset(false);
            break;
          case SCard.SCardCardState.Powered:
            Setup(cardstat, activeProt, atrBytes);
            pulled = false;
            break;
          default:
            break;
        }

        // Records the protocol the handle reported at the first SCardStatus so that a later
        // ReAttach offers it; if neither matches, both preferences stay false.
        if(activeProt == SCard.SCardProtocol.T0)
          preferT0 = true;
        if(activeProt == SCard.SCardProtocol.T1)
          preferT1 = true;
      }

      //------------------------------------------------------------
      /// <summary>
      /// Setup the connection with the given atr
      /// </summary>
      /// <param name="atr">The card's atr</param>
      protected void Setup(SCard.SCardCardState status, SCard.SCardProtocol protType, byte[] atr)
      {
        // Maps the active protocol to T; any value other than exactly T0 or T1, including a
        // combined mask, throws swCardReaderError.
        switch(protType)
        {
          case SCard.SCardProtocol.T0:
            T = 0;
            break;
          case SCard.SCardProtocol.T1:
            T = 1;
            break;
          default:
            throw new CardReaderException(StatusWord.swCardReaderError);
        }

        byte[] atrr = (byte[]) atr;
        // A null or empty ATR sets atr to null but leaves protocol as it was, which is null on a
        // fresh connection.
        if((atrr != null) && ((atrr.Length) > 0))
        {
          this.atr = new ProcessorCardAtr(atrr);

          // Passes protinterface so the protocol object built from the ATR has the T=0 exchange
          // methods above at hand.
          protocol = BasicCard.ProcessorCards.Protocol.ProcessAtr(atrr, T, true, protinterface);

          // dump ATR with highest reader log level:
          BasicCardLogger.Instance.Log(BasicCardLogLevel.Reader, "{0} ({1})", this.atr.ToString(), outer.ToString());
        }
        else
          this.atr = null;
      }

      //------------------------------------------------------------
      /// <summary>
      /// Throw if the card has been pulled out of the reader
      /// </summary>
      /// <exception cref="CardReaderException">If the card has been pulled</exception>
      private void CheckPulled()
      {
        if(pulled)
          throw new CardReaderException(StatusWord.swCardPulled);
      }

      //------------------------------------------------------------
      /// <summary>
      /// Do a card command and respond exchange
      /// </summary>
      /// <param name="cmd">the command apdu</param>
      /// <returns>the response apdu</returns>
      public BasicCard.ProcessorCards.ResponseApdu DoCommandAndResponse(BasicCard.ProcessorCards.CommandApdu cmd)
      {
        // Order matters: the pulled check, then the handle check, then encryption, so nothing is
        // encrypted for a command that cannot be sent.
        CheckPulled();

        if(PcscContext.InvalidHandleValue == hScard)
          throw new CardReaderException(StatusWord.swCardNotReset);

        if(crypt != null)
          cmd = crypt.EncryptCommand(cmd);

        byte[] outbuf;
        ResponseApdu rsp;
        // The route is chosen by the protocol object's T, not by the T field. T=0 hands the raw
        // command bytes to the protocol and returns its response without decryption.
        if(protocol.GetT() == 0)
        {
          outer.logger.Log(BasicCardLogLevel.Reader, "{0} ({1})", cmd.ToString(), outer.Name); // write command into debug log
          outbuf = protocol.DoCommandAndResponse(cmd.Data);
          rsp = new ResponseApdu(outbuf);
          outer.logger.Log(BasicCardLogLevel.Reader, "{0} ({1})", rsp, outer.Name); // write response into debug log
          return rsp;
        }

        // The T=1 receive buffer is fixed at 512 bytes, and resSize reports how many of them were
        // filled.
        outbuf = new byte[512];

        SCard.SCardErrorCode res;
        int resSize;

        outer.logger.Log(BasicCardLogLevel.Reader, "{0} ({1})", cmd.ToString(), outer.Name); // write command into debug log
        lock(outer.connectionContext)
          res = SCard.Instance.SCardTransmit(hScard, SCard.Instance.SCARD_PCI_T1, cmd.Data, IntPtr.Zero, outbuf, out resSize);

        try
        {
          PcscReader.CheckPcscStatus(res, T, "SCardTransmit");
        }
        catch(CommsException e)
        {
            // A removal seen during transmit marks the connection pulled, so later calls fail fast
            // in CheckPulled instead of reaching the driver.
            if(e.SW1SW2 == StatusWord.swCardPulled)
              pulled = true;
            throw e;
        }

        // Only the first resSize bytes form the response, which is logged before it is decrypted.
        rsp = new ResponseApdu(outbuf, resSize);
        outer.logger.Log(BasicCardLogLevel.Reader, "{0} ({1})", rsp.ToString(), outer.Name); // write response into debug log
        if(crypt != null)
          rsp = crypt.DecryptResponse(rsp);

        return rsp;
      }
      
      /// <summary>
      /// Returns 0 both when no protocol object exists yet and when the card runs T=0.
      /// </summary>
      public int Protocol
      {
        get
        {
          if(protocol == null)
            return 0;
          return protocol.GetT();
        }
      }


      //------------------------------------------------------------
      /// <summary>
      /// Get/Set the commit and response en/decryption module
      /// </summary>
      public BasicCard.ProcessorCards.ICommandAndResponseCrypt CommandAndResponseCrypt
      {
        get
        {
          return crypt;
        }
        set
        {
          crypt = value;
        }
      }

      //------------------------------------------------------------
      /// <summary>
      /// Reset a card
      /// </summary>
      public void Reset(bool coldreset)
      {
        // A pulled card cannot be reset; ReAttach is the path after Detach.
        CheckPulled();

        // Set before any native call, so if the reconnect or setup throws, the connection stays
        // marked pulled and later calls throw swCardPulled.
        pulled = true;
        if(crypt != null)
          crypt.Reset();

        // reset connection flags to default
        SCard.SCardShare sharing;
        if( this.Shared )
          sharing = SCard.SCardShare.Shared;
        else
          sharing = SCard.SCardShare.Exclusive;

        SCard.SCardDisposition init;
        // A cold reset unpowers the card while a warm reset resets it; both reconnect with the
        // same sharing mode as before.
        if(coldreset)
          init = SCard.SCardDisposition.Unpower;
        else
          init = SCard.SCardDisposition.Reset;

        SCard.SCardProtocol activeProt;
        SCard.SCardErrorCode res;

        // The reconnect, the transaction restart, the status read and Setup all run under one
        // lock, so no other call on this reader can interleave with them.
        lock(outer.connectionContext)
        {
          // Tx accepts either protocol whatever preferT0 and preferT1 say, unlike ReAttach.
          res = SCard.Instance.SCardReconnect(hScard, sharing, SCard.SCardProtocol.Tx, init, out activeProt);
          PcscReader.CheckPcscStatus(res, T, "SCardReconnect");

          // Keeps the locked flag true by beginning a new transaction on the reconnected handle.
          if(Locked)
          {
            res = SCard.Instance.SCardBeginTransaction(hScard);
            PcscReader.CheckPcscStatus(res, T, "SCardBeginTransaction");
          }

          SCard.SCardCardState cardstat;
          string[] lpReaderName;
          byte[] atrBytes;

          res = SCard.Instance.SCardStatus(hScard, 
                      out lpReaderName, 
                      out cardstat, 
                      out activeProt, 
                      out atrBytes);
          PcscReader.CheckPcscStatus(res, T, "SCardStatus"); 
          // Refreshes atr, T and protocol from the ATR the card sent after the reset.
          Setup(cardstat, activeProt, atrBytes);

          pulled = false;
        }
      }

      /// <summary>
      /// The interface-level Reset is always a warm reset.
      /// </summary>
      void ICardConnection.Reset()
      {
        Reset(false);
      }

      //------------------------------------------------------------
      /// <summary>
      /// Lock the card against use by other applications
      /// </summary>
      public void Lock()
      {
        // Begins a PC/SC transaction on the handle; locked is set only if the call succeeded.
        CheckPulled();

        SCard.SCardErrorCode res;
        lock(outer.connectionContext)
          res = SCard.Instance.SCardBeginTransaction(hScard);
        PcscReader.CheckPcscStatus(res, T, "SCardBeginTransaction");
        locked = true; 
      }

      //------------------------------------------------------------
      /// <summary>
      /// Unlock a previously to Lock() locked channel
      /// </summary>
      public void Unlock()
      {
        // Ends the transaction with Leave, so the card stays powered and unreset.
        CheckPulled();

        SCard.SCardErrorCode res;
        lock(outer.connectionContext)
          res = SCard.Instance.SCardEndTransaction(hScard, SCard.SCardDisposition.Leave);
        PcscReader.CheckPcscStatus(res, T, "SCardEndTransaction");
        locked = false;
      }

      //------------------------------------------------------------
      /// <summary>
      /// Unlock a previously to Lock() locked channel
      /// </summary>
      public void Unlock(SCard.SCardDisposition disposition)
      {
        // Same as Unlock(), but the caller picks the disposition applied when the transaction
        // ends, for example Reset or Unpower.
        CheckPulled();

        SCard.SCardErrorCode res;
        lock(outer.connectionContext)
          res = SCard.Instance.SCardEndTransaction(hScard, disposition);
        PcscReader.CheckPcscStatus(res, T, "SCardEndTransaction");
        locked = false;
      }

      //------------------------------------------------------------
      /// <summary>
      /// Cleanup as well as possible at collection
      /// </summary>
      public void Dispose()
      {
        // Leaves the card powered when disconnecting.
        Dispose(false);
      }

      /// <summary>
      /// Ends an open transaction and disconnects, both with the same disposition: Unpower when
      /// powerDown is true, Leave otherwise. The end-transaction result is checked only after the
      /// disconnect, so a failed end still lets the handle be released, and a disconnect error is
      /// the one reported.
      /// </summary>
      public void Dispose(bool powerDown)
      {
        try
        {
          SCard.SCardErrorCode res;
          SCard.SCardDisposition reset;
          if (powerDown)
            reset = SCard.SCardDisposition.Unpower;
          else
            reset = SCard.SCardDisposition.Leave;

          lock(outer.connectionContext)
          {
            SCard.SCardErrorCode endRes = SCard.SCardErrorCode.SCARD_S_SUCCESS;
            if(locked)
            {
              endRes = SCard.Instance.SCardEndTransaction(hScard, reset);
            }
            // Cleared before the disconnect is attempted, so a failed disconnect still leaves
            // locked false.
            locked = false;
            res = SCard.Instance.SCardDisconnect(hScard, reset);
            PcscReader.CheckPcscStatus(res, T, "SCardDisconnect");
            // Only a successful disconnect marks the connection pulled.
            pulled = true;
            PcscReader.CheckPcscStatus(endRes, T, "SCardEndTransaction");
          }
        }
        catch(CommsException e)
        {
          // Any other CommsException is rethrown as a CardReaderException carrying the same status
          // word.
          if(typeof(CardReaderException).IsInstanceOfType(e))
            throw (CardReaderException)e;
          throw new CardReaderException(e.SW1SW2);
        }
      }

      //------------------------------------------------------------
      /// <summary>
      /// The card reader the connection was established to
      /// </summary>
      public ICardReader CardReader
      {
        get
        {
          return outer;
        }
      }

      //------------------------------------------------------------
      /// <summary>
      /// Atr of the card that is inserted
      /// </summary>
      public Atr Atr
      {
        get 
        {
          return atr;
        }
      }

      //------------------------------------------------------------
      /// <summary>
      /// Has the card been pulled out of the reader?
      /// </summary>
      public bool Pulled 
      {
        get
        {
          return pulled;
        }
      }

      //------------------------------------------------------------
      /// <summary>
      /// Is this connection shared exclusive?
      /// </summary>
      public bool Shared 
      {
        get 
        {
          return shared;
        }
      }

      //------------------------------------------------------------
      /// <summary>
      /// Has the connection been locked exclusive?
      /// </summary>
      public bool Locked 
      {
        get 
        {
          return locked;
        }
      }

      //------------------------------------------------------------
      /// <summary>
      /// Get the low level card handle (native pcsc)
      /// </summary>
      public IntPtr HScard
      {
        // Raw native handle; equals PcscContext.InvalidHandleValue when unconnected.
        get
        {
          return hScard;
        }
      }

      /// <summary>
      ///  Detach from the card
      /// </summary>
      public void Detach(SCard.SCardDisposition disposition)
      {
        // Like Dispose, but with a caller-chosen disposition and the end-transaction result
        // checked at once, so the disconnect runs only after the transaction ended without error.
        // The handle value is kept for ReAttach.
        try
        {
          SCard.SCardErrorCode res;
          SCard.SCardDisposition reset = disposition;

          lock(outer.connectionContext)
          {
            if(locked)
            {
              res = SCard.Instance.SCardEndTransaction(hScard, reset);
              PcscReader.CheckPcscStatus(res, T, "SCardEndTransaction");
            }
            locked = false;
            res = SCard.Instance.SCardDisconnect(hScard, reset);
            PcscReader.CheckPcscStatus(res, T, "SCardDisconnect");
            pulled = true;
          }
        }
        catch(CommsException e)
        {
          // Any other CommsException is rethrown as a CardReaderException with the same status
          // word.
          if(typeof(CardReaderException).IsInstanceOfType(e))
            throw (CardReaderException)e;
          throw new CardReaderException(e.SW1SW2);
        }
      }

      //------------------------------------------------------------
      /// <summary>
      ///  Reattach to the card
      /// </summary>
      public void ReAttach(SCard.SCardShare share, SCard.SCardDisposition init)
      {
        // No CheckPulled here, so it works after Detach on the kept handle; pulled stays true
        // unless the whole reconnect and setup succeed.
        pulled = true;
        if(crypt != null)
          crypt.Reset();

        SCard.SCardShare sharing = share;

        // The shared flag follows the mode requested here; only Shared counts as shared.
        if ((SCard.SCardShare.Shared == sharing))
          shared = true;
        else 
          shared = false;

        // Offers only the preferred protocols, unlike Reset, which uses Tx.
        SCard.SCardProtocol acProt = 0;
        if (preferT0)
          acProt |= SCard.SCardProtocol.T0;
        if (preferT1)
          acProt |= SCard.SCardProtocol.T1;

        SCard.SCardProtocol activeProt;
        SCard.SCardErrorCode res;
        lock(outer.connectionContext)
        {
          // The transaction flag is dropped without calling SCardEndTransaction before
          // reconnecting with the given init disposition.
          locked = false;
          res = SCard.Instance.SCardReconnect(hScard, sharing, acProt, init, out activeProt);
          PcscReader.CheckPcscStatus(res, T, "SCardReconnect");
          SCard.SCardCardState cardstat;
          string[] lpReaderName;
          byte[] atrBytes;
          res = SCard.Instance.SCardStatus(hScard, 
            out lpReaderName, 
            out cardstat, 
            out activeProt, 
            out atrBytes);
          PcscReader.CheckPcscStatus(res, T, "SCardStatus"); 
          // Refreshes atr, T and protocol for the reattached card.
          Setup(cardstat, activeProt, atrBytes);
          pulled = false;
        }
      }
    } // class PcscConnection

    //------------------------------------------------------------
    // The pcsc reader structure
    internal string name;
    /// <summary>
    /// Serialises UpdateReaderState so the readerstates array and the state flags are updated by
    /// one caller at a time.
    /// </summary>
    private object updateLockObject = new object();

    /// <summary>
    /// Reader-level ATR cache filled by UpdateReaderState; separate from the ATR a connection
    /// stores in Setup.
    /// </summary>
    internal ProcessorCardAtr atr;

    /// <summary>
    /// Only Processor is accepted by the CardType setter.
    /// </summary>
    internal CardType cardtype = CardType.Processor;
    internal int selectedT = -1;

    /// <summary>
    /// One-slot arrays for SCardGetStatusChange. readerstates[0].CurrentState carries the last
    /// state seen from one poll to the next.
    /// </summary>
    private string[] readernames = new string[1];
    private SCard.SCARD_READERSTATE[] readerstates = new SCard.SCARD_READERSTATE[1];

    /// <summary>
    /// Polling uses statusContext and card traffic uses connectionContext, each locked separately,
    /// so a status poll does not wait behind a card exchange.
    /// </summary>
    internal PcscContext statusContext = new PcscContext();
    internal PcscContext connectionContext = new PcscContext();

    internal BasicCardLogger logger;

    /// <summary>
    /// State flags from the last event that had CHANGED set; they keep their previous values
    /// otherwise.
    /// </summary>
    internal bool statePresent, stateInUse, stateExclusive, stateMute, stateIgnore;
    internal bool stateEmpty, stateUnknown, stateUnavailable;
    /// <summary>
    /// Only these six bits are fed back as the current state; CHANGED, MUTE, IGNORE and UNKNOWN are
    /// not carried over.
    /// </summary>
    private static SCard.SCardState eventCopyMask =
      SCard.SCardState.UNAVAILABLE
      | SCard.SCardState.EMPTY
      | SCard.SCardState.PRESENT
      | SCard.SCardState.ATRMATCH
      | SCard.SCardState.EXCLUSIVE
      | SCard.SCardState.INUSE;

    /// <summary>
    /// The single status object returned by Status, updated in place on every poll.
    /// </summary>
    internal CardReaderStatus rstatus = new CardReaderStatus();

    //------------------------------------------------------------
    /// <summary>
    /// create a reader with the given pcsc name
    /// </summary>
    /// <param name="pcscReaderName">the pcsc name of the reader</param>
    public PcscReader(string pcscReaderName) : this()  
    {
      // Sets both the name and the slot SCardGetStatusChange reads.
      AssignName(pcscReaderName);
    }

    //------------------------------------------------------------
    /// <summary>
    /// create a reader
    /// </summary>
    public PcscReader()  
    {
      // Leaves name null; the reader needs a name from the other constructor or Attach before
      // Connect or a status poll.
      logger = BasicCardLogger.Instance;
      cardtype = CardType.Processor;
      name = null;
      readernames[0] = null;
    }

    //------------------------------------------------------------
    /// <summary>
    /// get the reader name + type
    /// </summary>
    /// <returns>the reader name with type prefix</returns>
    public override string ToString()
    {
      // Prefixes the PC/SC type ID to the reader name, separated by a colon.
      return TypeID + ": " + Name;
    }

    /// <summary>
    /// Keeps name and readernames[0] in step; Attach, the handle-based connection and the named
    /// constructor all go through here.
    /// </summary>
    internal void AssignName(string name)
    {
      this.name = name;
      readernames[0] = name;
    }

    //------------------------------------------------------------
    /// <summary>
    /// Check a pcsc returnvalue for error. Throws a CardReaderException if an error
    /// has occured.
    /// </summary>
    /// <param name="status">the pcsc return status</param>
    /// <param name="T">the T the reader runs</param>
    /// <param name="pcscCall">the pcsc call that may have caused the error</param>
    internal static void CheckPcscStatus(SCard.SCardErrorCode status, int T, string pcscCall)
    {
      // Success returns silently. Anything else is logged as a warning with the code in hex, then
      // thrown. Most codes become a PcscException carrying the native code, while an invalid ATR,
      // an unresponsive card and a timeout become a CardException without it. For example, a
      // PROTO_MISMATCH with T = 1 gives swCommsT1Error, and with any other T it gives
      // swCommsT0Error.
      if(status == SCard.SCardErrorCode.SCARD_S_SUCCESS)
        return;
      BasicCardLogger.Instance.Log(BasicCardLogLevel.Warning, "PCSC error {0}  occured in {1}",
        status.ToString("X"),
        pcscCall);
      switch(status)
      {
        case SCard.SCardErrorCode.PCSCE_NO_SERVICE:
          throw new PcscException(StatusWord.swNoPcscDriver, status);
        case SCard.SCardErrorCode.PCSCE_INSUFFICIENT_BUFFER:
          throw new PcscException(StatusWord.swTermOutOfMemory, status);
        case SCard.SCardErrorCode.PCSCE_SHARING_VIOLATION:
          throw new PcscException(StatusWord.swPcscReaderBusy, status);
        case SCard.SCardErrorCode.PCSCE_READER_UNAVAILABLE:
        case SCard.SCardErrorCode.PCSCE_READER_UNSUPPORTED:
          throw new PcscException(StatusWord.swNoCardReader, status);
        case SCard.SCardErrorCode.PCSCE_NO_SMARTCARD:
          throw new PcscException(StatusWord.swNoCardInReader, status);
        case SCard.SCardErrorCode.PCSCE_PROTO_MISMATCH:
          throw new PcscException(T == 1 ? StatusWord.swCommsT1Error : StatusWord.swCommsT0Error, status);
        case SCard.SCardErrorCode.PCSCE_INVALID_ATR:
          throw new CardException(StatusWord.swBadATR);
        case SCard.SCardErrorCode.SCARD_W_UNRESPONSIVE_CARD:
        case SCard.SCardErrorCode.SCARD_E_TIMEOUT:
          throw new CardException(StatusWord.swCardTimedOut);
        case SCard.SCardErrorCode.SCARD_W_REMOVED_CARD:
          throw new PcscException(StatusWord.swCardPulled, status);
        default:
          throw new PcscException(StatusWord.swPcscError, status);
      }
    }

    //------------------------------------------------------------
    /// <summary>
    /// Check current card presence and status
    /// </summary>
    private void UpdateReaderState()
    {
      lock(updateLockObject)
      {
        SCard.SCardErrorCode status;

        // statusContext is locked only around the native call itself.
        lock(statusContext)
        {
          readerstates[0].szReader = readernames[0];
          status = SCard.Instance.SCardGetStatusChange(statusContext.Handle, 1, readerstates);
        }
        
        // A timeout is not raised as an error; status becomes 0, the PC/SC success code, and the
        // flags are recomputed only if CHANGED is set.
        if(status == SCard.SCardErrorCode.SCARD_E_TIMEOUT)
          status = 0;
        try
        {
          CheckPcscStatus(status, 0, "SCardGetStatusChange");
        }
        catch(CommsException e)
        {
          // Errors reach callers as CardReaderException, keeping the mapped status word.
          if(typeof(CardReaderException).IsInstanceOfType(e))
            throw (CardReaderException)e;
          throw new CardReaderException(e.SW1SW2);
        }

        SCard.SCARD_READERSTATE rs = readerstates[0];
        SCard.SCardState state = rs.EventState;

        // Without the CHANGED bit, the flags and ATR from the previous change stay in force.
        if(0 != (state & SCard.SCardState.CHANGED))
        {
          stateInUse =      !( 0 == (state & SCard.SCardState.INUSE));
          stateIgnore =     !( 0 == (state & SCard.SCardState.IGNORE));
          stateEmpty =      !( 0 == (state & SCard.SCardState.EMPTY));
          stateMute =       !( 0 == (state & SCard.SCardState.MUTE));
          stateExclusive =  !( 0 == (state & SCard.SCardState.EXCLUSIVE));
          stateUnknown =    !( 0 == (state & SCard.SCardState.UNKNOWN));
          stateUnavailable= !( 0 == (state & SCard.SCardState.UNAVAILABLE));
          statePresent =    !( 0 == (state & SCard.SCardState.PRESENT));

          // Get the ATR if it has changed
          if(stateMute || stateEmpty || (null == rs.ATR))
            atr = null;
          else if(statePresent && !stateMute)
          {
            if((atr == null) || !atr.Equals(rs.ATR))
              atr = new ProcessorCardAtr(rs.ATR);
          }

          // zuruecksetzen 
          readerstates[0].CurrentState = rs.EventState & eventCopyMask;
        }
        // Availability is recomputed on every call from the current flags. For example, present
        // with INUSE set and EXCLUSIVE clear gives exclusive false and shared true.
        rstatus.CardInReader = statePresent;
        if((!statePresent) || stateMute)
        {
          rstatus.CardAvailableExclusive = false;
          rstatus.CardAvailableShared = false;
        }
        else
        {
          rstatus.CardAvailableExclusive = !stateInUse;
          rstatus.CardAvailableShared = !stateExclusive;
        }
      }
    }

    //------------------------------------------------------------
    /// <summary>
    /// What kind of card is inserted?
    /// </summary>
    public CardType CardType
    {
      get
      {
        return cardtype;
      }
      set
      {
        // Any type other than Processor throws swNotSupported and leaves the field unchanged.
        if(value != CardType.Processor)
          throw new CardReaderException(StatusWord.swNotSupported);
        cardtype = value;
      }
    }

    //------------------------------------------------------------
    /// <summary>
    /// What kind of card is inserted?
    /// </summary>
    public CardType DetectCardType()
    {
      // Uses the same lock as the Atr getter. Empty throws swNoCardInReader, mute gives Unknown,
      // and every other state, including unavailable, gives Processor.
      lock(this)
      {
        UpdateReaderState();
        if(stateEmpty)
          throw new CardReaderException(StatusWord.swNoCardInReader);
        if(stateMute)
          return CardType.Unknown;
        return CardType.Processor;
      }
    }

    //------------------------------------------------------------
    /// <summary>
    /// Get Status of the reader
    /// </summary>
    public CardReaderStatus Status
    {
      get
      {
        // Not under lock(this); UpdateReaderState's own lock serialises the poll, and the returned
        // object is the shared rstatus.
        UpdateReaderState();
        return rstatus;
      }
    }

    //------------------------------------------------------------
    /// <summary>
    /// Name of this reader as seen by Pcsc
    /// </summary>
    public string Name
    {
      get 
      {
        return name;
      }
    }

    //------------------------------------------------------------
    /// <summary>
    /// The Type ID of this reader - i.e. PC/SC
    /// </summary>
    public string TypeID
    {
      get 
      {
        return "PC/SC";
      }
    }

    //------------------------------------------------------------
    /// <summary>
    /// The Atr of the card in this reader
    /// </summary>
    public Atr Atr
    {
      get 
      {
        lock(this)
        {
          // Polls first, so the returned ATR reflects the latest change the reader reported.
          UpdateReaderState();
          return atr;
        }
      }
    }

    //------------------------------------------------------------
    /// <summary>
    /// Connect to the card
    /// </summary>
    /// <param name="shared">wether to connect shared or exclusive</param>
    /// <returns>a connection to the card - to work on</returns>
    public ICardConnection Connect(bool shared)
    {
      // Offers both T0 and T1 and lets the reader choose.
      return new PcscConnection(shared, this);
    }

    /// <summary>
    /// Renames this reader object to readerName before connecting, even if it was obtained from the
    /// factory under another name.
    /// </summary>
    public IPcscConnection Attach(string readerName, bool shared, bool preferT0, bool preferT1)
    {
      AssignName(readerName);
      return new PcscConnection(shared, preferT0, preferT1, this);
    }

    public IPcscConnection Attach(IntPtr hScard)
    {
      // Adopts an existing handle; the reader's name is taken from what SCardStatus reports for
      // it.
      return new PcscConnection(hScard, this);
    }

    //------------------------------------------------------------
    /// <summary>
    /// get the pcsc context
    /// </summary>
    internal PcscContext PcscContext
    {
      // Returns the status context, not the one used for card connections.
      get { return statusContext; }
    }
  } // class PcscReader

  //------------------------------------------------------------
  /// <summary>
  /// A Factory Class to get the readers installed in a PcContext
  /// </summary>
  [CLSCompliant(true)]
  public class PcscReaderFactory : ICardReaderFactory 
  {
    //------------------------------------------------------------
    /// <summary>
    /// the os context for installed pcsc readers
    /// </summary>
    private PcscContext context = new PcscContext();

    //------------------------------------------------------------
    /// <summary>
    /// the set of known pcsc readers accessable in the given context
    /// this set is filled lazily with the handles, but does not contain
    /// readers with invariant name
    /// </summary>
    private IDictionary readerMap = new Hashtable();

    //------------------------------------------------------------
    /// <summary>
    /// Create a factory that creates Readers registerd in the given Pc Context
    /// </summary>
    public PcscReaderFactory()
    {
    }

    //------------------------------------------------------------
    /// <summary>
    /// refresh the map of known pcsc reader names
    /// </summary>
    private void UpdateReaderList()
    {
      // Adds newly listed reader names with a null placeholder; names that disappear from the list
      // are never removed.
      string[] list;
      int i;
      lock(readerMap)
      {
        list = context.ReaderList;
        for(i = 0; i < list.Length; i++)
          if(!readerMap.Contains(list[i]))
            readerMap.Add(list[i], null);
      }
    }

    //------------------------------------------------------------
    /// <summary>
    /// convert a name to a pcsc reader
    /// </summary>
    /// <param name="name">the name</param>
    private PcscReader LoadPcscReader(string name)
    {
      PcscReader reader;
      lock(readerMap)
      {
        // Unknown names give null. An unknown name refreshes the reader list once first, so a
        // reader plugged in since the last Readers call is found.
        if(!readerMap.Contains(name))
          UpdateReaderList();
        if(!readerMap.Contains(name))
          return null;
        reader = null;
        reader = (PcscReader) readerMap[name];
        // The first lookup of a name creates its reader and stores it, so later lookups return the
        // same instance.
        if(reader == null)
        {
          reader = new PcscReader(name);
          readerMap[name] = reader;
        }
        return reader;
      }
    }

    //------------------------------------------------------------
    /// <summary>
    /// load all readers from factory. Needed by Readers getter
    /// </summary>
    private void LoadAllPcscReaders()
    {
      // Fills every map slot with a reader; lock(readerMap) is re-entrant, so the nested calls do
      // not block.
      lock(readerMap)
      {
        UpdateReaderList();
        ICollection keys = readerMap.Keys;
        string[] keyArray = new string[keys.Count];
        // Works on a copy of the keys, because LoadPcscReader replaces values in readerMap while
        // this loop runs.
        keys.CopyTo(keyArray, 0);
        foreach(string key in keyArray)
          LoadPcscReader(key);
      }
    }
    
    //------------------------------------------------------------
    /// <summary>
    /// get all Readers from this factory
    /// </summary>
    public ICardReader[] Readers
    {
      get
      {
        lock(readerMap)
        {
          LoadAllPcscReaders();
          ICollection values = readerMap.Values;
          // After loading, every value is a reader, so the array holds one reader per name ever
          // listed.
          ICardReader[] rlist = new ICardReader[values.Count];
          values.CopyTo(rlist, 0);
          return rlist;
        }
      }
    }

    //------------------------------------------------------------
    /// <summary>
    /// Get a Reader with the given name.
    /// </summary>
    /// <param name="name">the name of the reader</param>
    /// <returns>the reader, or null if no such reader exists</returns>
    public ICardReader this[string name]
    {
      get
      {
        // Returns null for a name the context does not list, even after one refresh.
        return LoadPcscReader(name);
      }
    }
  }
}
