/*
 * Drives a reader that exchanges hex-ASCII frames over a serial line. Each command goes out as a
 * raw STX, then header, instruction, length, data and an XOR checksum, written as two hex
 * characters per byte, then a raw ETX. Replies come back in the same form, with a two-byte status
 * in place of the instruction. IntOpen opens the link: it waits for an unsolicited firmware frame
 * at 9600 baud, switches reader and port to 57600 and reads the card-present bit.
 * IntIsCardInReader drains unsolicited insert and pull frames, which set the shared CardInReader
 * and CardChanged flags, and resets a newly inserted card to read its ATR. IntReset builds the
 * Protocol object from that ATR and gives it the nested ProtocolInterface, whose exchange methods
 * wrap card data in reader commands that IntDoCommandAndResponse then drives.
 */
using System;
using BasicCard.BasicCards;
using BasicCard.GenericCards;
using QuateDex.Serial;
using BasicCard.Logging;
using BasicCard.ProcessorCards;

namespace BasicCard.Terminals.Serial
{
    /// <summary>
    /// The <c>CyberMouse</c> class implements access to the
    /// <i>CyberMouse</i> card reader. It supports
    /// Processor cards.
    /// </summary>
    /// <remarks>
    /// In order to select this reader, the <c>type</c> property
    /// in the <c>QuateDex.Cardreader.Config/add</c> element
    /// of the configuration file should have the value
    /// <tt>BasicCard.Terminals.Serial.CyberMouse</tt>.
    /// </remarks>
    internal class CyberMouse : SerialReader, ICardReader
    {
        /* Serial protocol control characters */
        private const byte STX = 0x02;	// start of transmit
        /// <summary>
        /// STX and ETX are the only bytes sent or checked as raw bytes. Everything between them is
        /// hex-ASCII text, so these two values cannot occur inside a frame body.
        /// </summary>
        private const byte ETX = 0x03;	// end of transmit

        /* private constants */
        private const byte Header = 0x01;

        // Get the status of the card acceptor module 
        private const byte GET_ACR_STAT = 0x01;

        // Select enable card type 
        private const byte SELECT_CARD_TYPE = 0x02;

        // Set card reader protocol 
        private const byte SET_PROTOCOL = 0x03; 

        // Set notification: Choose to use the polling or notification mode 
        private const byte SET_NOTIFICATION = 0x06;

        // Reset the card 
        private const byte CARD_RESET = 0x80;

        // Power off the card 
        private const byte CARD_POWER_OFF = 0x81;

        // Exchange data with the card 
        private const byte EXCHANGE_APDU = 0xA0;
        /// <summary>
        /// Used by ProtocolInterface.ExchangeT1Blocks, while EXCHANGE_APDU carries every T=0
        /// exchange.
        /// </summary>
        private const byte EXCHANGE_T1_FRAME = 0xA1;

        // private variables 
        private Protocol protocol;
        /// <summary>
        /// protocol stays null until the first successful IntReset, so IntGetProtocol reports 0
        /// before then. protinterface is created once in the constructor and passed to
        /// Protocol.ProcessAtr on each reset.
        /// </summary>
        private ProtocolInterface protinterface;
        private CardType cardtype;
        /// <summary>
        /// Set by IntReset. IntIsCardInReader clears it when a change leaves no card, or when the
        /// reset after an insert throws CommsException. It is returned as is, so it may be null.
        /// </summary>
        private Atr atr;
        /// <summary>
        /// Running XOR checksum shared by SendASCIIByte and ScanASCIIByte. SendCommand and
        /// ReceiveResponse zero it at the start of each frame, so two frames must never be built or
        /// parsed at the same time.
        /// </summary>
        private byte LRC;
        /// <summary>
        /// True only after IntDoCommandAndResponse starts a card command; while set, a pull report
        /// aborts the wait with swCardPulled instead of being skipped. IntIsCardInReader, IntOpen
        /// and IntPowerDownCard clear it.
        /// </summary>
        private bool SendingCardCommand;
        private BasicCardLogger logger;
        /// <summary>
        /// Set by insert and pull event frames, by the card-gone statuses in the three-argument
        /// ReceiveResponse, and from the GET_ACR_STAT bit in IntOpen.
        /// </summary>
        private bool CardInReader;
        /// <summary>
        /// Stays set until IntIsCardInReader has acted on the change.
        /// </summary>
        private bool CardChanged;
        /// <summary>
        /// When true, IntReset sends one parameter byte 0x01 with CARD_RESET.
        /// </summary>
        private bool threeVolt;
        
        /// <summary>Default class constructor</summary>
        public CyberMouse()
        {
            logger = BasicCardLogger.Instance;
            protocol = null;
            // Processor is the only card type the CardType setter accepts.
            cardtype = CardType.Processor;
            // The interface keeps a reference to this reader, so its exchanges go through this
            // instance's SendCommand and ReceiveResponse.
            protinterface = new ProtocolInterface(this);
        }

        /// <summary>
        /// Checks whether a reader of this type is connected to the port.
        /// </summary>
        /// <returns><c>true</c> if the reader answered, otherwise <c>false</c>.</returns>
        protected internal override bool CheckIfReaderConnected()
        {
            try
            {
                PortOpen();
                // With RTS and DTR both low, a line that still shows CTS is taken as some other
                // device, and the port is released with false.
                port.ClearRTS();
                port.ClearDTR();
                Sleep(100);
                if (port.CTS)
                {
                    PortClose();
                    return false;
                }
                // After DTR is raised, DSR must stay low; if it is asserted, the check also fails.
                port.SetDTR();
                Sleep(100);
                if (port.DSR)
                {
                    PortClose();
                    return false;
                }
                // The port is closed so that IntOpen can reopen and configure it from the start.
                PortClose();

                // try to open the reader
                IntOpen();
                PortClose();
            }
            catch (CardReaderException)
            {
                PortClose();
                return false;
            }
            return true;
        }

        ///<inheritdoc/>
        public override CardType CardType
        {
            get
            {
                return cardtype;
            }
            set
            {
                // Any other type throws swNotSupported and leaves cardtype unchanged, so the field
                // only ever holds Processor.
                lock (this)
                {
                    if (value != CardType.Processor)
                        throw new CardReaderException(BasicCard.StatusWord.swNotSupported);
                    cardtype = value;
                }
            }
        }

        ///<inheritdoc/>
        public override CardType DetectCardType()
        {
            // No detection is attempted; the result is always Unknown.
            return CardType.Unknown;
        }

        /// <summary>
        /// IntOpen replaces this with the name plus the reader's identification text when that text
        /// can be read.
        /// </summary>
        private string typeId = "CyberMouse";
        ///<inheritdoc/>
        public override String TypeID
        {
            get { return typeId; }
        }

        /* communicate with the reader */

        /// <summary>
        /// Sends a command with no data to the card reader.
        /// </summary>
        /// <param name="inst">The instruction byte of the command.</param>
        /// <param name="data">The data block of the command.</param>
        /// <exception cref="CardReaderException">If an exception in the 
        /// communication with the reader occurs.</exception>
        private void SendCommand(byte inst, byte[] data)
        {
            // A null block sends a zero length byte and no data.
            SendCommand(inst, data, 0, data == null ? 0 : data.Length);
        }
        /// <summary>
        /// Sends a command with data to the card reader.
        /// </summary>
        /// <param name="inst">The instruction byte of the command.</param>
        /// <param name="data">The data block of the command.</param>
        /// <param name="pos">The start position within the data block.</param>
        /// <param name="len">The number of data bytes of the command.</param>
        /// <exception cref="CardReaderException">If an exception in the 
        /// communication with the reader occurs.</exception>
        private void SendCommand(byte inst, byte[] data, int pos, int len)
        {
            // put the reader into control mode
            if (PortTransmitByte(STX) != PortStatus.OK)
                throw new CardReaderException(BasicCard.StatusWord.swNoCardReader);

            // send the command
            LRC = 0;
            // Every byte from here to the checksum goes through SendASCIIByte, which XORs it into
            // LRC before sending it as two hex characters. Example: SET_PROTOCOL with data 00 01
            // sends 01 03 02 00 01 and then checksum 01, since 01^03^02^00^01 = 01.
            SendASCIIByte(Header);
            SendASCIIByte(inst);
            // Lengths up to 254 take one byte. 255 is an escape followed by the length's high byte
            // and then its low byte, so 300 goes out as FF 01 2C.
            if (len < 255)
                SendASCIIByte(len);
            else
            {
                SendASCIIByte(255);
                SendASCIIByte(len >> 8);
                SendASCIIByte(len);
            }
            // data must hold at least len bytes, or indexing throws.
            for (int i = 0; i < len; i++)
                SendASCIIByte(data[i]);
            // The checksum is the XOR of header, instruction, length bytes and data. Sending it
            // also XORs it into LRC, which does no harm because LRC is reset before the next
            // frame.
            SendASCIIByte(LRC);

            // put the reader back to transmit mode
            if (PortTransmitByte(ETX) != PortStatus.OK)
                throw new CardReaderException(BasicCard.StatusWord.swNoCardReader);
        }

        /// <summary>
        /// Receives a response from the card reader.
        /// </summary>
        /// <remarks>
        /// This method will react on card insertions and card pulls,
        /// i.e. a <c>CardReaderException</c> exception will be thrown.
        /// </remarks>
        /// <param name="SW1SW2">A <c>StatusWord</c> instance to return the
        /// status word returned by the card.</param>
        /// <param name="buff">A byte array to return the response data of
        /// the card.</param>
        /// <param name="BlockTimeout">Time in ms to wait for the start
        /// of the block.</param>
        /// <param name="CharacterTimeout">Time in ms to wait for a block
        /// character.</param>
        /// <returns>The number of bytes returned by the card.</returns>
        private int ReceiveResponse(StatusWord SW1SW2, byte[] buff,
            int BlockTimeout, int CharacterTimeout)
        {
            // Accepts all statuses, as the normal mode of the five-argument overload does: insert
            // events and idle pulls are consumed while it waits.
            return ReceiveResponse(SW1SW2, buff, BlockTimeout,
                CharacterTimeout, false);
        }
        /// <summary>
        /// Receives a response from the card reader.
        /// </summary>
        /// <remarks>
        /// This method will react on card insertions and card pulls,
        /// i.e. a <c>CardReaderException</c> exception will be thrown.
        /// </remarks>
        /// <param name="SW1SW2">A <c>StatusWord</c> instance to return the
        /// status word returned by the card.</param>
        /// <param name="buff">A byte array to return the response data of
        /// the card.</param>
        /// <param name="BlockTimeout">Time in ms to wait for the start
        /// of the block.</param>
        /// <param name="CharacterTimeout">Time in ms to wait for a block
        /// character.</param>
        /// <param name="StatusOnly">If true only card insertion and card
        /// pull responses are accepted, all other responses cause an
        /// error.</param>
        /// <returns>The number of bytes returned by the card.</returns>
        private int ReceiveResponse(StatusWord SW1SW2, byte[] buff,
            int BlockTimeout, int CharacterTimeout, bool StatusOnly)
        {
            int length = 0;

            // Timeouts below 250 ms are raised to 250 ms, so callers cannot ask for a shorter
            // wait.
            if (BlockTimeout < 250)
                BlockTimeout = 250;
            if (CharacterTimeout < 250)
                CharacterTimeout = 250;
            // 1043 bytes hold 520 data bytes as 1040 hex characters, plus two checksum characters
            // and ETX. This matches the 65*8 limit on extended lengths below.
            byte[] inbuff = new byte[65 * 16 + 3];
            while (true)
            {
                // Each pass first reads nine characters: STX, then header, SW1, SW2 and length as
                // two hex characters each.
                PortStatus status;
                // wait for status request block
                if (StatusOnly)
                {
                    // In status-only mode the caller has already consumed the STX, so it is put
                    // back at index 0 and only the remaining eight characters are read.
                    inbuff[0] = STX;
                    status = PortWaitForBytes(inbuff, 1, 8,
                        BlockTimeout, CharacterTimeout);
                }
                else
                {
                    // wait for data
                    status = PortWaitForBytes(inbuff, 0, 9,
                        BlockTimeout, CharacterTimeout);
                }

                // check for results
                if (status != PortStatus.OK)
                {
                    // A timeout becomes swCardTimedOut; any other port failure is reported as
                    // swComPortBusy.
                    if (status == PortStatus.TIMED_OUT)
                        throw new CardReaderException(
                            BasicCard.StatusWord.swCardTimedOut);
                    throw new CardReaderException(BasicCard.StatusWord.swComPortBusy);
                }
                if (inbuff[0] != STX)
                    throw new CardReaderException(
                        BasicCard.StatusWord.swCardReaderError);

                // process response data
                LRC = 0;		// initialize LRC

                // check for header
                if (ScanASCIIByte(inbuff, 1) != Header)
                    throw new CardReaderException(
                        BasicCard.StatusWord.swCardReaderError);

                // get STATUS byte
                int sw;
                // The status word is two hex-coded bytes, SW1 at index 3 and SW2 at index 5. For
                // example, "FF" and "01" give 0xFF01, the card-inserted event.
                sw = ScanASCIIByte(inbuff, 3) << 8;
                sw += ScanASCIIByte(inbuff, 5) & 0xFF;
                sw &= 0xFFFF;
                SW1SW2.sw1sw2 = sw;

                // get DATA-LENGTH
                length = ScanASCIIByte(inbuff, 7) & 0xFF;
                // 255 marks an extended length: four more hex characters give it high byte first,
                // written over inbuff from index 0 after the header fields are already decoded.
                // Anything over 520 is rejected so that the data still fits inbuff.
                if (length == 255)
                {
                    // read the real length separately
                    status = PortWaitForBytes(inbuff, 0, 4,
                        CharacterTimeout, CharacterTimeout);
                    if (status != PortStatus.OK)
                    {
                        if (status == PortStatus.TIMED_OUT)
                            throw new CardReaderException(
                                BasicCard.StatusWord.swCardTimedOut);
                        throw new CardReaderException(BasicCard.StatusWord.swComPortBusy);
                    }

                    length = (ScanASCIIByte(inbuff, 0) & 0xFF) << 8;
                    length += ScanASCIIByte(inbuff, 2) & 0xFF;
                    if (length > 65 * 8)
                        throw new CardReaderException(
                            BasicCard.StatusWord.swResponseTooLong);
                }

                // get DATA
                status = PortWaitForBytes(
                    inbuff, 0, 2 * length + 3,
                    CharacterTimeout, CharacterTimeout);
                if (status != PortStatus.OK)
                {
                    if (status == PortStatus.TIMED_OUT)
                        throw new CardReaderException(
                            BasicCard.StatusWord.swCardTimedOut);
                    throw new CardReaderException(
                        BasicCard.StatusWord.swComPortBusy);
                }

                // The data wait reads 2*length+3 characters: the data, two checksum characters and
                // ETX. Bytes beyond buff's size, or every byte when buff is null, are decoded for
                // the checksum but dropped, while the returned count stays the reader's length.
                for (int i = 0; i < length; i++)
                {
                    byte b = ScanASCIIByte(inbuff, 2 * i);
                    if ((buff != null) && (i < buff.Length))
                        buff[i] = b;
                }

                // LRC is now calculated. Check it
                ScanASCIIByte(inbuff, 2 * length);
                // Decoding the reader's checksum byte XORs it into the running value, so a frame
                // whose checksum equals the XOR of all earlier bytes leaves LRC at zero. Example:
                // header 01, status FF 01 and length 00 carry checksum FF, and 01^FF^01^00^FF = 0.
                if (LRC !=  0)
                    throw new CardReaderException(
                        BasicCard.StatusWord.swCardReaderError);

                // check for end-block-sequence
                if (inbuff[2 * length + 2] != ETX)
                    throw new CardReaderException(
                        BasicCard.StatusWord.swCardReaderError);

                // check for card insertion or pull
                switch (SW1SW2.sw1sw2)
                {
                    // Insert and pull events must carry no data. An insert sets both flags;
                    // outside status-only mode the loop then waits for the next frame, so the
                    // event is never returned as a command response.
                    case 0xFF01:		// card was inserted
                        if (length != 0)
                            throw new CardReaderException(
                                BasicCard.StatusWord.swCardReaderError);
                        CardInReader = true;
                        CardChanged = true;
                        if (StatusOnly)
                            break;
                        else
                            continue;

                    // A pull clears CardInReader. During a card command it aborts the wait with
                    // swCardPulled; otherwise, outside status-only mode, it is skipped like an
                    // insert.
                    case 0xFF02:		// card was pulled
                        if (length != 0)
                            throw new CardReaderException(
                                BasicCard.StatusWord.swCardReaderError);
                        CardInReader = false;
                        CardChanged = true;
                        if (StatusOnly)
                            break;

                        // Only report the card pull if no
                        // command is sent to the card
                        if (SendingCardCommand)
                            throw new CardReaderException(
                                BasicCard.StatusWord.swCardPulled);
                        continue;

                    // Any other status ends the loop. In status-only mode it then raises
                    // swCardReaderError; otherwise it goes to the caller unchecked.
                    default:
                        break;
                }
                // not a card insertion or pull -> no loop
                break;
            }
            // check for reader error
            if (StatusOnly)
                 if ((SW1SW2.sw1sw2 != 0xFF01) && (SW1SW2.sw1sw2 != 0xFF02))
                    throw new CardReaderException(
                        BasicCard.StatusWord.swCardReaderError);

            return length;
        }
        /// <summary>
        /// Receives a response block from the card.
        /// </summary>
        /// <remarks>
        /// The response should contain a status word (interpreted 
        /// as defined in ISO 7816-3). Card insertion and removal as
        /// well as other status events are reported by exceptions.
        /// </remarks>
        /// <param name="buff">The data buffer to store the response data.</param>
        /// <param name="BlockTimeout">The timeout to wait for the start of
        /// the block.</param>
        /// <param name="CharacterTimeout">The timeout to wait for each character
        /// within the block.</param>
        /// <returns>The number of bytes received.</returns>
        private int ReceiveResponse(byte[] buff, int BlockTimeout, int CharacterTimeout)
        {
            // Turns the reader's status into the result: only 0x9000 and 0x9001 return the data
            // length, and every other value throws. The firmware frame's 0xFF00 would be rejected
            // here, which is why IntOpen reads it with the four-argument overload.
            StatusWord sw_ret = new StatusWord(0);
            int length = ReceiveResponse(sw_ret, buff, BlockTimeout,
                CharacterTimeout);

            switch (sw_ret.sw1sw2)
            {
                case 0x6002:
                    // If a card was thought present, the error is swNoCardInReader, otherwise
                    // swCardPulled; either way CardInReader becomes false.
                    if (CardInReader)
                    {
                        CardInReader = false;
                        throw new CardReaderException(
                            BasicCard.StatusWord.swNoCardInReader);
                    }
                    CardInReader = false;
                    throw new CardReaderException(BasicCard.StatusWord.swCardPulled);
                // 0x6004 also marks the card as gone.
                case 0x6004:
                    CardInReader = false;
                    throw new CardReaderException(BasicCard.StatusWord.swCardPulled);
                case 0x6020:
                    throw new CardReaderException(BasicCard.StatusWord.swCardTimedOut);
                case 0x6030:
                    throw new CardReaderException(BasicCard.StatusWord.swPTSError);

                // success values 
                case 0x9000:
                case 0x9001:
                    return length;

                // illegal responses
                default:
                    break;
            }

            throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
        }

        #region ASCII to binary and binary to ASCII conversion methods

        /// <summary>
        /// Scans two bytes of the buffer which are assumed to contain hex-ASCII
        /// data and converts them to a single byte.
        /// </summary>
        /// <param name="buff">Buffer containing binary and ASCII values</param>
        /// <param name="startpos">Starting position of the bytes to convert</param>
        /// <returns>The converted byte</returns>
        /// <exception cref="CardReaderException">Invalid input detected</exception>
        private byte ScanASCIIByte(byte[] buff, int startpos)
        {
            // Upper- and lower-case hex digits are accepted, so "3C" and "3c" both give 0x3C; any
            // other character throws swCardReaderError. The decoded byte is XORed into LRC, so
            // every scanned byte counts toward the checksum test in ReceiveResponse.
            int ret = 0;

            // perform byte conversions
            for (int p = 0; p < 2; p++)
            {
                byte b = buff[startpos + p];
                ret <<= 4;
                if ((b >= '0') && (b <= '9'))
                    ret += b - '0';
                else
                    if ((b >= 'A') && (b <= 'F'))
                    ret += b - 'A' + 10;
                else
                    if ((b >= 'a') && (b <= 'f'))
                    ret += b - 'a' + 10;
                else
                        throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
            }
            // Two nibbles never exceed 0xFF, so the mask changes nothing and only makes the
            // narrowing explicit.
            ret &= 0xff;

            // calculate LRC
            LRC ^= (byte) ret;

            return (byte) ret;
        }

        /// <summary>
        /// Wrapper function for integer to byte conversion
        /// </summary>
        /// <param name="ch">The integer to convert to hex-ASCII</param>
        private void SendASCIIByte(int ch)
        {
            // Keeps only the low eight bits, so the length parts can be passed as plain shifts:
            // for 300, 300>>8 sends 01 and 300 itself sends 2C.
            SendASCIIByte((byte)(ch & 0xFF));
        }

        /// <summary>
        /// Send a byte as hex-ASCIII formatted data
        /// </summary>
        /// <param name="ch">The byte to convert to hex-ASCII</param>
        private void SendASCIIByte(byte ch)
        {
            // The checksum uses the binary byte, not the two characters that are sent.
            LRC ^= ch;
            byte[] buffer = new byte[2];
            for (int i = 0; i < 2; i++)
            {
                // High nibble first, as upper-case digits: 0x3C becomes '3' then 'C'. Shifting ch
                // left by four brings the low nibble up for the second pass.
                int sixt = ((ch & 0xF0) >> 4);
                ch <<= 4;
                if (sixt >= 10)
                    buffer[i] =
                        (byte)((sixt - 10 + 'A') & 0xFF);
                else
                    buffer[i] =
                        (byte)((sixt + '0') & 0xFF);
            }

            // send the bytes over the port
            if (PortTransmitBytes(buffer) != PortStatus.OK)
                throw new CardReaderException(BasicCard.StatusWord.swNoCardReader);
        }
        #endregion

        /// <include file='CardReader.xmldoc' path='*'/>
        protected override ResponseApdu IntDoCommandAndResponse(CommandApdu cmd)
        {
            // The lock keeps a command from interleaving with status polling, resets or opening,
            // since all of them share the port and the LRC field.
            lock (this)
            {
                logger.Log(BasicCardLogLevel.Reader,
                    "{0} ({1})", cmd.ToString(), Name);
                // Set before the exchange, so a pull seen while waiting throws swCardPulled
                // instead of being skipped. It stays set until the next status poll, open or
                // power-down.
                SendingCardCommand = true;
                // protocol is built by IntReset, so a card must have been reset before this call.
                // It was built with protinterface, whose exchange methods send EXCHANGE_APDU or
                // EXCHANGE_T1_FRAME commands.
                byte[] de = protocol.DoCommandAndResponse(cmd.Data);
                ResponseApdu ret = new ResponseApdu(de);
                ret.DoNotLog = cmd.DoNotLog;
                logger.Log(BasicCardLogLevel.Reader,
                    "{0} ({1})", ret, Name);
                return ret;
            }
        }

        /// <include file='CardReader.xmldoc' path='*'/>
        protected override Atr IntGetAtr()
        {
            // Returns the value cached by the last reset without talking to the reader; it is null
            // before any reset and after a removal.
            return atr;
        }

        /// <include file='CardReader.xmldoc' path='*'/>
        protected override int IntGetProtocol()
        {
            lock (this)
            {
                // 0 means no protocol has been set up yet.
                if (protocol == null)
                    return 0;
                return protocol.GetT();
            }
        }

        /// <include file='CardReader.xmldoc' path='*'/>
        protected override Boolean IntIsCardInReader()
        {
            lock (this)
            {
                // Polling counts as idle, so later pull reports are consumed quietly until a new
                // command starts.
                SendingCardCommand = false;

                // check for status events
                byte[] b = new byte[1];
                // Loops while PortCheckForByte reports a byte. Each byte must be the STX of an
                // unsolicited status frame, which ReceiveResponse then reads in status-only mode
                // to update CardInReader and CardChanged.
                while (PortCheckForByte(b) == PortStatus.OK)
                {
                    if (b[0] != STX)
                        throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
                    StatusWord sw = new StatusWord(0);
                    ReceiveResponse(sw, null, 1000, 1000, true);
                }

                // if the card is inserted, check for a recent card change
                if (CardChanged)
                {
                    // A newly present card gets a warm reset to refresh the ATR and protocol;
                    // IntReset takes the same lock again, which C# allows on the same thread. A
                    // CommsException there is logged and leaves atr null, while the card still
                    // counts as present.
                    if (CardInReader)
                        try
                        {
                            IntReset(false);
                        }
                        catch (CommsException ex)
                        {
                            atr = null;
                            logger.LogException(GetType().Name,
                                "IntIsCardInReader", ex);
                        }
                    else
                        atr = null;
                    // If IntReset throws anything other than CommsException, this line is skipped
                    // and the next poll retries the reset.
                    CardChanged = false;
                }
                return CardInReader;
            }
        }

        /// <include file='CardReader.xmldoc' path='*'/>
        protected internal override void IntOpen()
        {
            lock (this)
            {
                // open the serial port and initialize
                PortOpen();
                // DTR is held low for 100 ms and pending input is purged before configuring. After
                // DTR goes high again, the reader is expected to send its firmware frame
                // unprompted, since no command is sent before the wait.
                port.ClearDTR();
                Sleep(100);
                PortPurge();
                port.ClearRTS();
                try
                {
                    // The link starts at 9600 baud, 8 data bits, no parity and one stop bit; port
                    // errors are reported as swCardReaderError.
                    port.Configure(9600, 8,
                        SerialPortParity.NONE, SerialPortStopBits.ONE, false);
                }
                catch (SerialPortException)
                {
                    throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
                }
	            port.SetDTR();

                // receive the firmware version
                byte[] version = new byte[2];
                StatusWord sw = new StatusWord(0);
                int result;
                SendingCardCommand = false;
	            try
	            {
                    // A timeout during this 2000 ms wait means nothing answered, so it is reported
                    // as swNoCardReader, which CheckIfReaderConnected turns into false.
                    result = ReceiveResponse(sw, version, 2000, 1000);
	            }
	            catch (CardReaderException ex)
	            {
	                if (ex.SW1SW2 == BasicCard.StatusWord.swCardTimedOut)
                        throw new CardReaderException(BasicCard.StatusWord.swNoCardReader);
	                throw ex;
	            }
                // The frame must carry status 0xFF00 and exactly one data byte equal to 0x12;
                // anything else is treated as a different device.
                if (sw.sw1sw2 != 0xFF00)
                    throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
                if (result != 1)
                    throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
                if (version[0] != 0x12)
                    throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
                Sleep(50);

                // initialize the reader
                // ... cards in reader?
                CardInReader = false;

                // ... 57kBaud
                version[0] = 0x00;
                // SET_PROTOCOL with 00 01 changes the reader's speed. It must be acknowledged with
                // no data while the port is still at 9600, and only then is the port reconfigured
                // to 57600.
                version[1] = 0x01;
                SendCommand(SET_PROTOCOL, version, 0, 2);
                result = ReceiveResponse(version, 1000, 1000);
                if (result != 0)
                    throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
                try
                {
                    port.Configure(57600, 8,
                        SerialPortParity.NONE, SerialPortStopBits.ONE, false);
                }
                catch (SerialPortException)
                {
                    throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
                }

                // ... get status
                SendCommand(GET_ACR_STAT, null, 0, 0);
                // The status reply must be exactly 16 bytes. Bit 0 of byte 15 gives the
                // card-present flag, and the first ten bytes are read as US-ASCII identification
                // text.
                byte[] stat = new byte[22];
                result = ReceiveResponse(stat, 1000, 1000);
                if (result != 16)
                    throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
                CardInReader = (stat[15] & 1)!=0?true:false;

                // OK, now try to get the ID of the reader
                try
                {
                    byte[] typebuff=new byte[10];
                    Array.Copy(stat,0,typebuff,0,10);
                    BasicCardString data = new BasicCardString(typebuff);
                    // The identification text is appended after a space; if decoding throws, the
                    // plain name is kept.
                    typeId = "CyberMouse "+data.ToString("us-ascii");
                }
                catch (Exception)
                {
                    // do nothing, and use the default name for this reader
                }
            }
        }

        /// <include file='CardReader.xmldoc' path='*'/>
        protected override void IntPowerDownCard()
        {
            lock (this)
            {
                // Clearing the flag means a pull reported during power-off is consumed rather than
                // raised.
                SendingCardCommand = false;
                try
                {
                    // Reader errors are swallowed, so a cold reset in IntReset still goes on to
                    // the reset command even if power-off fails.
                    SendCommand(CARD_POWER_OFF, null, 0, 0);
                    ReceiveResponse(null, 1000, 1000);
                }
                catch (CardReaderException)
                {
                    // This might sometimes raise an error
                    // irrelevant.
                }
            }
        }

        /// <include file='CardReader.xmldoc' path='*'/>
        protected override void IntReset(Boolean coldreset)
        {
            lock (this)
            {
                // A cold reset powers the card off first; the nested lock in IntPowerDownCard is
                // re-entered on the same thread.
                if (coldreset)
                    IntPowerDownCard();
                byte[] param = null;
                if (ThreeVolt)
                {
                    param = new byte[1];
                    param[0] = 0x01;
                }
                // Without ThreeVolt the reset carries no data. The reader gets up to 5000 ms to
                // return the ATR, and data is returned only when its status is 0x9000 or 0x9001.
                SendCommand(CARD_RESET, param);
                byte[] buff = new byte[64];
                int length = ReceiveResponse(buff, 5000, 1000);

                // construct Atr and Protocol
                byte[] data = new byte[length];
                // The ATR bytes are trimmed to the returned length before parsing.
                Array.Copy(buff, 0, data, 0, length);
                // The parsed protocol receives protinterface, so later card commands run through
                // this reader's exchange commands.
                protocol = Protocol.ProcessAtr(data, 255, true, protinterface);
                atr = new ProcessorCardAtr(data);
                logger.Log(BasicCardLogLevel.Reader,
                    "{0} ({1})", data.ToString(), ToString());
            }
        }

        ///<inheritdoc/>
        public override Atr Atr
        {
            // Same cached value as IntGetAtr; no reader traffic.
            get { return IntGetAtr(); }
        }

        /// <summary>
        /// Gets or sets whether the card is reset with 3 volts.
        /// </summary>
        public bool ThreeVolt
        {
            // Read only by IntReset, so a change takes effect at the next reset.
            get { return threeVolt; }
            set { threeVolt = value; }
        }

        #region Inner classes
        /// <summary>
        /// Mutable holder through which ReceiveResponse hands back the 16-bit status alongside the
        /// returned data length.
        /// </summary>
        internal class StatusWord
        {
            public int sw1sw2;

            internal StatusWord(int sw)
            {
                sw1sw2 = sw;
            }
        }

        /// <summary>
        /// Implementation of ICardReaderProtocolInterface
        /// </summary>
        internal class ProtocolInterface : ICardReaderProtocolInterface
        {
            /// <summary>
            /// Back reference through which every exchange uses the reader's SendCommand and
            /// ReceiveResponse, and therefore its shared LRC and card flags.
            /// </summary>
            private CyberMouse outer;

            /// <summary>Constructor</summary>
            internal ProtocolInterface(CyberMouse outer)
            {
                this.outer = outer;
            }

            #region ICardReaderProtocolInterface Members

            /// <inheritdoc/>
            public byte[] ExchangeRawBlocks(byte[] outval,
                int blockTimeout, int characterTimeout)
            {
                // Raw block exchange always throws swCardReaderError.
                throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
            }

            /// <inheritdoc/>
            public byte[] ExchangeT0Incomming(byte[] outval, int timeout)
            {
                // send data
                byte[] buff = new byte[261];
                // outval is read as the five header bytes CLA INS P1 P2 Lc followed by Lc data
                // bytes, and one zero byte is appended. With Lc 3, eight bytes are copied, index 8
                // is zeroed and nine are sent; 261 bytes cover Lc 255.
                Array.Copy(outval, 0, buff, 0, outval[4] + 5);
                buff[outval[4] + 5] = 0x00;
                outer.SendCommand(EXCHANGE_APDU, buff, 0, outval[4] + 6);

                // wait for response (should be 61xx or 6Cxx)
                byte[] inval = new byte[2];
                // Only a two-byte reply, the card's status word, is accepted; other counts throw
                // swT0Error. The reply reaches this point only if the reader's own status was
                // 0x9000 or 0x9001.
                int n = outer.ReceiveResponse(inval, timeout, timeout);
                if (n != 2)
                    throw new CardException(BasicCard.StatusWord.swT0Error);

                return inval;
            }

            /// <inheritdoc/>
            public byte[] ExchangeT0Outgoing(byte[] outval, int timeout)
            {
                // P3 of an outgoing command is the expected response length Le.
                byte le = outval[4];	// get expected length

                // send command
                byte[] buff = new byte[2 + 4];
                // The reader command is the four header bytes, a zero, then Le.
                Array.Copy(outval, 0, buff, 0, 4);
                buff[4] = 0x00;
                buff[5] = le;
                outer.SendCommand(EXCHANGE_APDU, buff, 0, 6);

                // wait for response
                byte[] inval = new byte[2048];
                int length = outer.ReceiveResponse(inval,
                    timeout, timeout);
                // Either the status word alone or Le data bytes plus the status word is accepted:
                // with Le 16 that is 2 or 18 bytes. Le 0 stands for 256, so it allows 2 or 258.
                if ((length != 2)
                    && (length != ((le == 0 ? 256 : le) + 2)))
                    throw new CardException(BasicCard.StatusWord.swT0Error);

                // adjust length
                byte[] ret = new byte[length];
                // Trimmed to the received length.
                Array.Copy(inval, 0, ret, 0, length);
                return ret;
            }

            /// <inheritdoc/>
            public byte[] ExchangeT0Type1(byte[] outval, int timeout)
            {
                // send the command
                byte[] buff = new byte[2 + 4];
                // The command is sent as the header plus two zero bytes, and only a status word is
                // expected back.
                Array.Copy(outval, 0, buff, 0, 4);
                buff[4] = buff[5] = 0;
                outer.SendCommand(EXCHANGE_APDU, buff, 0, 6);

                // wait for response
                byte[] inval = new byte[2];
                int n = outer.ReceiveResponse(inval, timeout, timeout);
                if (n != 2)
                    throw new CardException(BasicCard.StatusWord.swT0Error);

                return inval;
            }

            /// <inheritdoc/>
            public Int32 ExchangeT1Blocks(byte[] outval, Int32 outLen,
                byte[] inval, Int32 blockTimeout, Int32 characterTimeout)
            {
                // The T=1 block goes out unchanged inside EXCHANGE_T1_FRAME. The returned count is
                // the reader's length, while inval keeps only as many bytes as it can hold.
                outer.SendCommand(EXCHANGE_T1_FRAME, outval, 0, outLen);
                int n = outer.ReceiveResponse(inval, blockTimeout, characterTimeout);

                return n;
            }

            /// <inheritdoc/>
            public void GenerateParityError()
            {
                // Always throws swCardReaderError.
                throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
            }

            /// <inheritdoc/>
            public byte[] PtsRequest(byte[] outval,
                int blockTimeout, int characterTimeout)
            {
                // Always throws swCardReaderError.
                throw new CardReaderException(BasicCard.StatusWord.swCardReaderError);
            }

            /// <inheritdoc/>
            public void WaitForSilence(int timeout)
            {
                // no implementation necessary
            }

            #endregion
        }
        #endregion
    }
}
