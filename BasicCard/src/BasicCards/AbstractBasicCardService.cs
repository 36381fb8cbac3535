/*
 * Wraps a processor card connection with BasicCard commands. Each Cmd method builds a command with
 * class byte 0xC0 and one instruction byte, sends it through DoCommandAndResponse, checks the
 * status word and parses the reply. The start-encryption methods look up a key in the private key
 * store and exchange random challenges with the card. They then install one of three
 * command-and-response crypt objects on the connection, which wraps later traffic until end
 * encryption or a reset detaches it. The authentication helpers combine a card-side key lookup,
 * the key store and local block ciphers. The nested selectors decide, before a service is bound,
 * whether a reader's card matches by ATR history bytes, application identifier or custom tests.
 * They can also set an application file that Init later selects.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using BasicCard.Framework;
using BasicCard.Terminals;
using BasicCard.ProcessorCards;
using BasicCard.GenericCards;

// in case of inclusion of parts not using translations
#pragma warning disable 1591
namespace BasicCard.BasicCards {
	/// <summary>This is a base class for card services that implement BasicCard commands.</summary>
	[CLSCompliant(true)]
	public class AbstractBasicCardService : GenericCards.AbstractCardService {
		#region base AFL constants

#region CLA bytes
/** CLA byte encoding for BasicCard commands. */
		protected const byte ClaBasicCard = 0xC0;
#endregion

#region INS bytes
/** INS for get card state */
		protected const byte InsGetState = 0x00;
/** INS for read EEPROM size */
		protected const byte InsEepromSize = 0x02;
/** INS for clear EEPROM area */
		protected const byte InsClearEeprom = 0x04;
/** INS for write EEPROM */
		protected const byte InsWriteEeprom = 0x06;
/** INS for read EEPROM */
		protected const byte InsReadEeprom = 0x08;
/** INS for calculate EEPROM CRC */
		protected const byte InsEepromCrc = 0x0a;
/** INS for set state */
		protected const byte InsSetState = 0x0c;
/** INS for get application identifier */
		protected const byte InsGetApplicationID = 0x0e;
/** INS for start encryption */
		protected const byte InsStartEncryption = 0x10;
/** INS for end encryption */
		protected const byte InsEndEncryption = 0x12;
/** INS for echo data */
		protected const byte InsEcho = 0x14;
/** INS for assign NAD */
		protected const byte InsAssignNad = 0x16;
/** INS for generic file IO */
		protected const byte InsFileIo = 0x18;
/** INS for get challenge for external authenicate */
		protected const byte InsGetChallenge = 0x40;
/** INS for prove identity */
		protected const byte InsExternalAuthenticate = 0x42;
/** INS for have the card prove identity */
		protected const byte InsInternalAuthenticate = 0x44;
/** INS for verify signature on object */
		protected const byte InsVerify = 0x46;
/** INS for get free memory */
		protected const byte InsGetFreeMemory = 0x48;
/** INS for select application */
		protected const byte InsSelectApplication = 0xa0;
/** INS for create normal or privileged component */
		protected const byte InsCreateComponent = 0xa2;
/** INS for delete normal or privileged component */
		protected const byte InsDeleteComponent = 0xa4;
/** INS for write component attributes */
		protected const byte InsWriteComponentAttr = 0xa6;
/** INS for read component attributes */
		protected const byte InsReadComponentAttr = 0xa8;
/** INS for write component data */
		protected const byte InsWriteComponentData = 0xaa;
/** INS for read component data */
		protected const byte InsReadComponentData = 0xac;
/** INS for find component by pathname */
		protected const byte InsFindComponent = 0xae;
/** INS for read name of a component */
		protected const byte InsComponentName = 0xb0;
/** INS for grant privilege */
		protected const byte InsGrantPrivilege = 0xb2;
/** INS for authenticate file */
		protected const byte InsAuthenticateFile = 0xb4;
/** INS for read rights list */
		protected const byte InsReadRightsList = 0xb6;
/** INS for load sequence */
		protected const byte InsLoadSequence = 0xb8;
/** INS for start, stop session or error restart */
		protected const byte InsSecureTransport = 0xba;
#endregion

#region SW byte
/** SW1 error value for warnings. */
		protected const byte sw1LeWarning = 0x61;
#endregion
		#endregion

		/// <summary>Reference to the processor card connection object.</summary>
		protected IProcessorCardConnection pconn;
		/// <summary>
		/// Crypt object created by the last successful IntStartEncryption and also installed on
		/// pconn; CmdEndEncryption toggles its options around the end command, and
		/// OnResetEncryption detaches it from the connection.
		/// </summary>
		private ProcessorCards.ICommandAndResponseCrypt crypt;
		/// <summary>
		/// True while the running encryption was started in KDP mode; set at the end of
		/// IntStartEncryption, cleared by OnResetEncryption and exposed through
		/// CustomerKeyEncryption.
		/// </summary>
		private bool kdpCrypto;
		/// <summary>
		/// Created on first use by the FileIO property under a lock and then reused for the
		/// lifetime of the service.
		/// </summary>
		private FileSys.BasicCardFileIO fileio;

		/// <summary>
		/// Application file chosen by the selector during WantThisCard; when it is non-null, Init
		/// selects it on the card right after binding the connection.
		/// </summary>
		private BasicCardString applicationFile;

		/// <summary>
		/// Off by default; while false, no command built here switches to extended length, even
		/// when its data or expected reply exceeds 255 bytes.
		/// </summary>
		private bool allowExtendedLength;
		/** Allow extended length commands (e.g. larger than 255 bytes). */
		public bool AllowExtendedLength {
			get { return allowExtendedLength; }
			set { allowExtendedLength = value; }
		}

		/// <summary>Random generator for authentication procedures</summary>
		protected System.Security.Cryptography.RandomNumberGenerator random =
			System.Security.Cryptography.RandomNumberGenerator.Create();
		// key store - stores keys under certain numbers indexed on card
		private BCKeyStore keys = new BCKeyStore();
		/// <summary>
		/// CryptAlgo.None while no encryption runs; after a start it holds the resolved algorithm,
		/// including one picked by the card, and CryptAesDes reads it to choose its error status
		/// word.
		/// </summary>
		private CryptAlgo algo = CryptAlgo.None;
		/// <summary>
		/// Key number or component identifier of the running encryption, -1 when none; reset
		/// together with algo and kdpCrypto.
		/// </summary>
		private int key = -1;

		#region Initialization
		/** Constructor. */
		public AbstractBasicCardService() {
			// The constructors that take an application ID or ATR history chain to this one and
			// cast the selector to BasicCardSelector, so they depend on this default selector
			// being installed.
			SetCardSelector(new BasicCardSelector(this));
		}

		/** Constructor.
		 * @param selector card selector
		 */
		public AbstractBasicCardService(ICardSelector selector) {
			// With a caller-supplied selector, no application ID or ATR history is set here; the
			// selector alone decides which cards match.
			SetCardSelector(selector);
		}

		/// <summary>Constructor with application ID.</summary>
		/// <param name="applicationID">Application ID.</param>
		public AbstractBasicCardService(BasicCardString applicationID)
			: this() {
			((BasicCardSelector)selector).ApplicationID = applicationID;
		}

		/// <summary>Constructor with application ID.</summary>
		/// <param name="applicationID">Application ID.</param>
		public AbstractBasicCardService(string applicationID)
			: this() {
			((BasicCardSelector)selector).ApplicationID =
				new BasicCardString(applicationID, "us-ascii");
		}

		/// <summary>Constructor with application ID and ATR history bytes.</summary>
		/// <param name="applicationID">Application ID.</param>
		/// <param name="atrHistory">ATR hisotry bytes.</param>
		public AbstractBasicCardService(string applicationID, string atrHistory)
			: this() {
			// Both arguments are optional; a null argument leaves that criterion unset, so passing
			// only ATR history gives a selector that checks ATR bytes but not application
			// identifiers.
			BasicCardSelector sel = (BasicCardSelector)selector;
			if(applicationID != null) {
				// Setting ApplicationID also turns on application identifier checking in the
				// selector; the string is encoded as us-ascii.
				sel.ApplicationID = new BasicCardString(applicationID, "us-ascii");
			}
			if(atrHistory != null) {
				sel.AtrHistory = new BasicCardString(atrHistory, "us-ascii");
			}
		}

		/// <summary>Constructor with application ID and ATR history bytes.</summary>
		/// <param name="applicationID">Application ID.</param>
		/// <param name="atrHistory">ATR hisotry bytes.</param>
		public AbstractBasicCardService(BasicCardString applicationID, BasicCardString atrHistory)
			: this() {
			BasicCardSelector sel = (BasicCardSelector)selector;
			if(applicationID != null) {
				sel.ApplicationID = applicationID;
			}
			if(atrHistory != null) {
				sel.AtrHistory = atrHistory;
			}
		}

		/// <summary>Initialize the service with a processor card connection.</summary>
		public override void Init(ICardConnection conn) {
			// The base class binds the generic connection first; this class then requires the
			// richer processor card interface for every command it sends.
			base.Init(conn);
			// Any connection that is not an IProcessorCardConnection is refused with
			// swInvalidConnection, leaving pconn unset.
			if(typeof(IProcessorCardConnection).IsInstanceOfType(conn)) {
				pconn = (IProcessorCardConnection)conn;
			} else {
				// we need a processor card connection and only get a command card connection
				// -> internal error, connection was not successful
				throw new CommsException(StatusWord.swInvalidConnection);
			}

			// A selected application file is only selected over an exclusive connection; on a
			// shared one Init throws swInvalidConnection instead of selecting.
			if(applicationFile != null) {
				if(!IsExclusive)
					throw new CommsException(StatusWord.swInvalidConnection);
				CmdSelectApplication(applicationFile);
			}
		}
		#endregion

		#region Communication
		/// <summary>Reset the card and return the ATR.</summary>
		/// <returns>The answer to reset (ATR), should be castable to <see cref="ProcessorCardAtr"/>.</returns>
		/// <exception cref="BasicCard.Terminals.CardReaderException">
		/// Forwarded for communication problems.
		/// </exception>
		/// <exception cref="BasicCard.GenericCards.CardServiceException">
		/// If connection is <c>null</c> or unexpected ATR format.
		/// </exception>
		protected internal virtual ProcessorCardAtr ResetCard() {
			// Resets the card over the bound connection and casts the new ATR; a non-processor ATR
			// makes the cast fail with InvalidCastException.
			pconn.Reset();
			return (ProcessorCardAtr)pconn.Atr;
		}

		/** Issue a command-response pair from a complete BasicCardCommand.
		 * @param cmd command
		 * @return response
		 * @throws CardReaderException transparent from connection
		 * @throws BasicCard.GenericCards.CardServiceException if connection is null or unexpected ATR format
		 */
		protected internal virtual BasicCardResponse DoCommandAndResponse(BasicCardCommand cmd) {
			// Every Cmd method in this class sends through this one virtual method, so a subclass
			// override intercepts all card traffic, including the start and end encryption
			// exchanges.
			return new BasicCardResponse(pconn.DoCommandAndResponse(cmd));
		}
		#endregion

		#region Command & Response
		/** Issue get state command and response.
		 * @return state bytes
		 * @throws CommunicationException transparent from DoCommandAndResponse()
		 * @throws ProcessorCardException if SW1SW2 isn't ok
		 * @throws NAKException transparent from DoCommandAndResponse()
		 */
		protected internal virtual byte[] CmdGetState() {
			// No data and no P1/P2 values; the card state is returned in the reply bytes as they
			// arrive.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsGetState);
			// LE 0 requests the maximum short-length reply, so the card may return as many state
			// bytes as it holds.
			cmd.LE = 0;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			// At least one state byte is required; an empty successful reply raises
			// swResponseTooShort.
			if(rsp.Length < 1)
				throw new CardServiceException(StatusWord.swResponseTooShort);
			return rsp.Data;
		}

		/** Issue read EEPROM size command and response.
		 * @return parameter bytes
		 * @throws CommsException transparent from Transmit()
		 */
		protected internal virtual int[] CmdEepromSize() {
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEepromSize);
			// The reply holds two 16-bit BasicCard integers, first the start address and then the
			// length, four bytes in all.
			cmd.LE = 0x04;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			if(rsp.Length < 4)
				throw new CardServiceException(StatusWord.swResponseTooShort);
			int[] res = new int[2];
			// Masking with 0xffff turns a value fetched as negative into 0..65535, for example
			// -32768 becomes 32768.
			res[0] = rsp.FetchBasicInteger() & 0xffff;	// start address
			res[1] = rsp.FetchBasicInteger() & 0xffff;	// length
			return res;
		}

		/// <summary>Issue read EEPROM size command with 24bit address range response.</summary>
		/// <returns>parameter bytes</returns>
		protected internal virtual int[] CmdEeprom24Size() {
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEepromSize);
			// LE 6 asks for two 3-byte values, start address then length, each read with
			// Fetch24BitInteger and masked to 24 bits.
			cmd.LE = 0x06;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			if(rsp.Length < 4)
				throw new CardServiceException(StatusWord.swResponseTooShort);
			int[] res = new int[2];
			res[0] = rsp.Fetch24BitInteger() & 0xffffff;	// start address
			res[1] = rsp.Fetch24BitInteger() & 0xffffff;	// length
			return res;
		}

		/// <summary>Issue read EEPROM size command with 32bit address range response.</summary>
		/// <returns>parameter bytes</returns>
		protected internal virtual int[] CmdEeprom32Size() {
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEepromSize);
			// LE 8 asks for two 4-byte values; they are stored without masking, so a length above
			// 0x7fffffff appears as a negative int.
			cmd.LE = 0x08;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			if(rsp.Length < 4)
				throw new CardServiceException(StatusWord.swResponseTooShort);
			int[] res = new int[2];
			res[0] = rsp.FetchBasicLong(); // start address
			res[1] = rsp.FetchBasicLong(); // length
			return res;
		}

		/** Issue clear EEPROM area command and response.
		 * @param startAddress start address
		 * @param length length
		 * @throws CommunicationException transparent from Transmit()
		 * @throws ProcessorCardException if SW1SW2 isn't ok
		 */
		protected internal virtual void CmdClearEeprom(int startAddress, int length) {
			// Start and length must each fit in 16 bits; a negative value has high bits set and
			// fails too, so startAddress 0x10000 or -1 throws swOutsideEeprom before any card
			// traffic.
			if(0 != (startAddress & 0xffff0000) || 0 != (length & 0xffff0000))
				throw new CardServiceException(StatusWord.swOutsideEeprom);
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsClearEeprom);
			// Start address travels in P1P2 and the length as a 16-bit data value; the command
			// expects no reply data.
			cmd.P1P2 = (short) startAddress;
			cmd.AppendBasicInteger((short) length);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue clear EEPROM area command with 24bit address range parameters and response.</summary>
		protected internal virtual void CmdClearEeprom24(int startAddress, int length) {
			// The 24-bit variant allows values up to 0xffffff and puts both start and length as
			// 3-byte values in the data field, leaving P1P2 unset.
			if(0 != (startAddress & 0xff000000) || 0 != (length & 0xff000000))
				throw new CardServiceException(StatusWord.swOutsideEeprom);
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsClearEeprom);
			cmd.Append24BitInteger(startAddress);
			cmd.Append24BitInteger(length);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue clear EEPROM area command with 32bit address range parameters and response.</summary>
		protected internal virtual void CmdClearEeprom32(int startAddress, int length) {
			// The 32-bit variant sends 4-byte values but still accepts only start and length below
			// 0x1000000.
			if(0 != (startAddress & 0xff000000) || 0 != (length & 0xff000000))
				throw new CardServiceException(StatusWord.swOutsideEeprom);
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsClearEeprom);
			cmd.AppendBasicLong(startAddress);
			cmd.AppendBasicLong(length);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/** Issue write EEPROM command and response.
		 * @param startAddress start address
		 * @param data written data
		 * @throws CommunicationException transparent from Transmit()
		 * @throws ProcessorCardException if SW1SW2 isn't ok
		 */
		protected internal virtual void CmdWriteEeprom(int startAddress, byte[] data) {
			// Start address must fit in 16 bits and the data must be shorter than 65536 bytes,
			// otherwise swOutsideEeprom.
			if(0 != (startAddress & 0xffff0000) || 0 != (data.Length & 0xffff0000))
				throw new CardServiceException(StatusWord.swOutsideEeprom);
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsWriteEeprom);
			// Extended length is used only when enabled and the data exceeds 255 bytes; a 300-byte
			// write without AllowExtendedLength stays a short command.
			if(allowExtendedLength && data.Length > 255)
				cmd.UseExtendedLength = true;
			cmd.P1P2 = (short) startAddress;
			// Start address in P1P2, payload as a BasicCard string, no LE because the card returns
			// only a status word.
			cmd.AppendBasicString(data);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue read EEPROM command and response.</summary>
		/// <param name="startAddress">Start address of the read range.</param>
		/// <param name="length">Length of the read range.</param>
		/// <returns>EEPROM data.</returns>
		protected internal virtual byte[] CmdReadEeprom(int startAddress, int length) {
			// Start address must fit in 16 bits and length must lie in 0..255, so a 256-byte read
			// throws swOutsideEeprom.
			if(0 != (startAddress & 0xffff0000) || 0 != (length & 0xffffff00))
				throw new CardServiceException(StatusWord.swOutsideEeprom);
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsReadEeprom);
			if(allowExtendedLength && length > 255)
				cmd.UseExtendedLength = true;
			// Start goes in P1P2 and the requested byte count becomes LE; the returned data is
			// passed back unchanged.
			cmd.P1P2 = (short) startAddress;
			cmd.LE = length;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			return rsp.Data;
		}

		/// <summary>Issue read EEPROM command and response with 24bit address.</summary>
		protected internal virtual byte[] CmdReadEeprom24(int startAddress, int length) {
			// Same limits as CmdReadEeprom: start in 16 bits, length 0..255.
			if(0 != (startAddress & 0xffff0000) || 0 != (length & 0xffffff00))
				throw new CardServiceException(StatusWord.swOutsideEeprom);
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsReadEeprom);
			if(allowExtendedLength && (length + 3) > 255)
				cmd.UseExtendedLength = true;
			// The address goes into the data field as three bytes instead of P1P2.
			cmd.Append24BitInteger(startAddress);
			// The card echoes the 3-byte address before the data, so LE adds 3; reading 16 bytes
			// gives LE 19.
			cmd.LE = length + 3;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			// Discards the echoed address so only the EEPROM bytes remain for the string fetch.
			rsp.Fetch24BitInteger();
			return rsp.FetchBasicString().Characters;
		}

		/** Issue calculate EEPROM CRC command and response.
		 * @param startAddress start address
		 * @param length length
		 * @return Calculated CRC value.
		 * @throws CommunicationException transparent from Transmit()
		 * @throws ProcessorCardException if SW1SW2 isn't ok
		 */
		protected internal virtual int CmdEepromCrc(int startAddress, int length) {
			// Start and length must fit in 16 bits, as for clearing and writing.
			if(0 != (startAddress & 0xffff0000) || 0 != (length & 0xffff0000))
				throw new CardServiceException(StatusWord.swOutsideEeprom);
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEepromCrc);
			// Start address in P1P2 and length as a 16-bit data value; SetDefaultLE leaves the
			// expected reply size to the command class.
			cmd.P1P2 = (short) startAddress;
			cmd.AppendBasicInteger((short) length);
			cmd.SetDefaultLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			// The reply's first 16-bit value is the CRC, masked to 0..65535.
			return rsp.FetchBasicInteger() & 0xffff;
		}

		/// <summary>Issue calculate EEPROM CRC command and response (24bit addresses).</summary>
		/// <param name="startAddress">Start address (24bit card address).</param>
		/// <param name="length">Address range (24bit length).</param>
		/// <returns>computed CRC</returns>
		protected internal virtual int CmdEeprom24Crc(int startAddress, int length) {
			if(0 != (startAddress & 0xff000000) || 0 != (length & 0xff000000))
				throw new CardServiceException(StatusWord.swOutsideEeprom);
			// Both values are sent as 3-byte fields in the data, not in P1P2.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEepromCrc);
			cmd.Append24BitInteger(startAddress);
			cmd.Append24BitInteger(length);
			// Reply size is 8 bytes: the echoed 3-byte start and 3-byte length, then the 2-byte
			// CRC.
			cmd.LE = 2 + 3 + 3;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			// The two fetches skip the echoed start and length so the next read lands on the CRC.
			rsp.Fetch24BitInteger();
			rsp.Fetch24BitInteger();
			return rsp.FetchBasicInteger() & 0xffff;
		}

		/// <summary>Issue EEPROM CRC calculation command and response (32bit EEPROM).</summary>
		/// <param name="startAddress">Card start address into range for CRC calculation</param>
		/// <param name="length">Card address range length for CRC calculation</param>
		/// <returns>computed CRC</returns>
		protected internal virtual int CmdEeprom32Crc(int startAddress, int length) {
			if(0 != (startAddress & 0xff000000) || 0 != (length & 0xff000000))
				throw new CardServiceException(StatusWord.swOutsideEeprom);
			// Start and length must stay below 0x1000000 even though they are sent as 4-byte
			// fields.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEepromCrc);
			cmd.AppendBasicLong(startAddress);
			cmd.AppendBasicLong(length);
			// Reply size is 10 bytes: two echoed 4-byte values and the 2-byte CRC.
			cmd.LE = 2 + 4 + 4;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			// Skips both echoed 4-byte values before reading the 16-bit CRC.
			rsp.FetchBasicLong();
			rsp.FetchBasicLong();
			return rsp.FetchBasicInteger() & 0xffff;
		}

		/// <summary>Issue EEPROM CRC calculation command and response (24/32bit range - flash memory with special rules).</summary>
		/// <param name="startAddress">Card start address into range for CRC calculation</param>
		/// <param name="length">Card address range length for CRC calculation</param>
		/// <returns>computed CRC</returns>
		protected internal virtual int CmdEeprom24Crc32(int startAddress, int length) {
			// This variant checks start and length against 16 bits, sends them as 3-byte values
			// and reads back a 32-bit CRC.
			if(0 != (startAddress & 0xffff0000) || 0 != (length & 0xffff0000))
				throw new CardServiceException(StatusWord.swOutsideEeprom);
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEepromCrc);
			cmd.Append24BitInteger(startAddress);
			cmd.Append24BitInteger(length);
			// LE 10 matches the reply read below: 3 + 3 bytes of echo and a 4-byte CRC.
			cmd.LE = 2 + 4 + 4;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			// After the two 3-byte echoes the remaining four bytes are read as a BasicCard long,
			// which is the returned CRC without masking.
			rsp.Fetch24BitInteger();
			rsp.Fetch24BitInteger();
			return rsp.FetchBasicLong();
		}

		/// <summary>Issue set state command and response.</summary>
		/// <param name="state">New state.</param>
		protected internal virtual void CmdSetState(byte state) {
			// The new state byte travels in P1 with no data and no expected reply.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsSetState);
			cmd.P1 = state;
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue get application identifier command and response.</summary>
		/// <param name="index">Basic index number.</param>
		/// <param name="type">Basic type flags.</param>
		/// <returns>Application identificatioin.</returns>
		protected internal virtual BasicCardString CmdGetApplicationID(int index, int type) {
			// Index and type are cut to one byte each and placed in P1 and P2; WantThisCard uses
			// type 0 for an identifier, 1 for the application file name and 2 for the card ID.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsGetApplicationID, (byte) index, (byte) type);
			cmd.LE = 0;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			return rsp.FetchBasicString();
		}

		/// <summary>Issue get application identifier command and response.</summary>
		/// <returns>Application identificatioin.</returns>
		protected internal virtual BasicCardString CmdGetApplicationID() {
			return CmdGetApplicationID(0, 0);
		}

		/// <summary>Start encryption mode in the command-response pair layer options.</summary>
		/// <param name="algorithm">Crypto algorithm used in command-response pair layer encryption.</param>
		/// <param name="key">Key number in which 3DES key is referenced.</param>
		/// <param name="lenR">Length of the returned challenge (64 bit = 4 byte).
		/// For OMAC set to zero, for authentication 8 and otherwise 4 byte.</param>
		/// <param name="mode">Transaction mode flags.</param>
		/// <param name="termKdp">KDP from terminal for key diversification (for KDP mode).</param>
		private void IntStartEncryption(CryptAlgo algorithm, int key, int lenR, StartEncMode mode = StartEncMode.Default, byte[] termKdp = null) {
			// The algorithm code must fit in one byte because it is sent in P1 or as a single data
			// byte.
			if((int) algorithm > 255)
				throw new CardServiceException(StatusWord.swUnknownAlgorithm);

			// Plain, professional and multi-application starts look the key up by number; KDP mode
			// uses the stored customer key. A missing key raises swKeyNotLoaded before any card
			// traffic.
			byte[] keydata = (mode & StartEncMode.KdpMode) == 0 ? keys.GetKey(key) : keys.GetCustomerKey();
			if(keydata == null)
				throw new CardServiceException(StatusWord.swKeyNotLoaded);

			// generate challenge
			byte[] rav = new byte[lenR];
			// The terminal challenge has lenR random bytes; with lenR 0 it is empty and is not
			// appended to the command.
			random.GetBytes(rav);

			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsStartEncryption);
			// In KDP mode P1 is the algorithm with bit 0x08 set, and P2 starts from 0xfc with bit
			// 0 set for a card KDP and bit 1 for a terminal KDP.
			if((mode & StartEncMode.KdpMode) != 0) {
				cmd.P1 = (byte) algorithm;
				cmd.P1 |= 0x08;
				cmd.P2 = 0xfc;
				if((mode & StartEncMode.WithCardKdp) != 0)
					cmd.P2 |= 0x01;
				if((mode & StartEncMode.WithTermKdp) != 0)
					cmd.P2 |= 0x02;
			} else if((mode & StartEncMode.MultiAppCard) != 0) {
				// Multi-application cards take the 16-bit key component identifier in P1P2 and the
				// algorithm as the first data byte.
				cmd.P1P2 = (short) key;
				cmd.AppendBasicByte((byte) algorithm);
			} else {
				// Plain and professional cards take the algorithm in P1 and the low byte of the
				// key number in P2.
				cmd.P1 = (byte) algorithm;
				cmd.P2 = (byte) key;
			}
			// The challenge is appended only when one was generated, so OMAC starts carry no
			// challenge.
			if(lenR > 0)
				cmd.AppendBasicStringN(lenR, rav);
			// The terminal KDP follows the challenge; the flag without data raises
			// ArgumentNullException after the key check but before sending.
			if((mode & StartEncMode.WithTermKdp) != 0) {
				if(termKdp == null)
					throw new ArgumentNullException("termKdp");
				cmd.AppendBasicString(termKdp);
			}
			// Professional, multi-application and KDP replies carry an algorithm byte in addition
			// to the card challenge, so LE 0 leaves the size open; a plain start expects exactly
			// lenR bytes.
			if((mode & (StartEncMode.ProfessionalCard | StartEncMode.MultiAppCard | StartEncMode.KdpMode)) != 0)
				cmd.LE = 0;
			else
				cmd.LE = lenR;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			// A plain start is switched to professional parsing when the card reports SW1 0x61
			// with SW2 one above lenR, for example SW 61 05 after a 4-byte challenge, because the
			// extra byte is the algorithm.
			if(((mode & (StartEncMode.ProfessionalCard | StartEncMode.MultiAppCard)) == 0)
			   && (sw1LeWarning == rsp.SW1) && ((lenR + 1) == rsp.SW2))
				mode |= StartEncMode.ProfessionalCard;

			// When code 0 is requested, professional and multi-application cards name the chosen
			// algorithm in the first reply byte; otherwise it is inferred from the stored key, 16
			// or more bytes meaning 3DES and anything shorter DES.
			if((int) algorithm == 0) {
				if((mode & (StartEncMode.ProfessionalCard | StartEncMode.MultiAppCard)) != 0)
					algorithm = (CryptAlgo) rsp.FetchBasicByte();
				else {
					// A key that is not stored gives length 0 here, which selects DES.
					int keylen = GetKeyLength(key);
					if(keylen >= 16)
						algorithm = CryptAlgo.TripleDes;
					else
						algorithm = CryptAlgo.Des;
				}
			} else {
				// With an explicit algorithm these modes echo it back; any other value raises
				// swUnexpectedResponse and no crypt is installed.
				if((mode & (StartEncMode.ProfessionalCard | StartEncMode.MultiAppCard | StartEncMode.KdpMode)) != 0) {
					int algoveri = rsp.FetchBasicByte() & 0xff;
					if(algoveri != (int) algorithm)
						throw new CardServiceException(StatusWord.swUnexpectedResponse);
				}
			}

			// The rest of the reply is the card's challenge, which feeds the IV or nonce
			// derivation together with the terminal challenge.
			byte[] ran = rsp.FetchBasicString().Characters;

			// Algorithm codes from 0x81 up select OMAC, which uses no challenges; 0x41 to 0x80
			// select EAX with both challenges as nonce; lower codes select DES or AES message
			// encryption.
			if((int) algorithm >= 0x81) {
				crypt = new CryptOmac(this, keydata, algorithm);
			} else if((int) algorithm >= 0x41) {
				crypt = new CryptEax(this, keydata, algorithm, rav, ran);
			} else {
				// The last argument makes CryptAesDes use the CRC-protected professional framing
				// whenever the start ran in professional, multi-application or KDP mode.
				crypt = new CryptAesDes(this, keydata, algorithm, rav, ran,
										0 != ((int) mode & (int) (StartEncMode.MultiAppCard | StartEncMode.ProfessionalCard | StartEncMode.KdpMode))
				);
			}
			// The crypt learns the connection protocol before it is installed, because the EAX and
			// OMAC variants change the tag layout under T=0.
			crypt.SetProtocol(pconn.Protocol);
			pconn.CommandAndResponseCrypt = crypt;
			// Service-side state is updated only after the card accepted the start and the crypt
			// was built, so an earlier failure leaves the previous state untouched.
			algo = algorithm;
			this.key = key;
			kdpCrypto = (0 != ((int) mode & (int) StartEncMode.KdpMode));
		}

		/// <summary>
		/// Clears the service's encryption state and detaches the crypt from the connection;
		/// CmdEndEncryption calls it after the card confirms, and each crypt's Reset calls it too.
		/// </summary>
		internal void OnResetEncryption() {
			algo = CryptAlgo.None;
			key = -1;
			kdpCrypto = false;
			pconn.CommandAndResponseCrypt = null;
		}

		/// <summary>Issue start encryption in the command-response pair layer options.</summary>
		/// <param name="algorithm">Crypto algorithm used in command-response pair layer encryption.</param>
		/// <param name="termKdp">KDP data generated by terminal.</param>
		/// <param name="withCardKdp">Terminal requests the card to include its own KDP.</param>
		protected internal virtual void CmdStartKdpEncryption(CryptAlgo algorithm, byte[] termKdp, bool withCardKdp) {
			// Challenge length depends on the cipher family: DES variants use 4 bytes, AES and EAX
			// 8 bytes, OMAC none; any other algorithm throws ArgumentOutOfRangeException before
			// anything is sent.
			int lenR;
			switch(algorithm) {
				default:
					throw new ArgumentOutOfRangeException("algorithm");

				case CryptAlgo.Des:
				case CryptAlgo.TripleDes:
				case CryptAlgo.DesCrc:
				case CryptAlgo.TripleDesEde2Crc:
				case CryptAlgo.TripleDesEde3Crc:
					lenR = 4;
					break;

				case CryptAlgo.Aes128:
				case CryptAlgo.Aes192:
				case CryptAlgo.Aes256:
				case CryptAlgo.EaxAes128:
				case CryptAlgo.EaxAes192:
				case CryptAlgo.EaxAes256:
					lenR = 8;
					break;

				case CryptAlgo.OmacAes128:
				case CryptAlgo.OmacAes192:
				case CryptAlgo.OmacAes256:
					lenR = 0;
					break;
			}
			// Key number 0 is passed because KDP mode reads the customer key and builds P1/P2 from
			// the algorithm and flags; the terminal KDP flag follows from a non-null termKdp.
			IntStartEncryption(algorithm, 0, lenR, StartEncMode.KdpMode
			                   | (termKdp != null ? StartEncMode.WithTermKdp : StartEncMode.Default)
			                   | (withCardKdp ? StartEncMode.WithCardKdp : StartEncMode.Default)
						, termKdp);
		}

		/** Issue start encryption in the command-response pair layer options.
		 * @param algorithm crypto algorithm used in command-response pair layer encryption
		 * @param key key number in which 3DES key is referenced
		 * @throws CommunicationException transparent from Transmit()
		 * @throws ProcessorCardException if SW1SW2 isn't ok with the additional code swUnknownAlgorithm for algorithm mismatch
		 * @throws CardReaderException transparent from Transmit()
		 */
		protected internal virtual void CmdStartEncryption(int key, CryptAlgo algorithm) {
			// Refuses to start on a shared connection that is not locked, throwing CommsException
			// before any card traffic.
			if(connection.Shared && !connection.Locked)
				throw new CommsException("Encryption requires exclusive access to smart card. Use lock()");
			// A plain start uses the default mode with a fixed 4-byte terminal challenge.
			IntStartEncryption(algorithm, key, 4);
		}

		/// <summary>Issue start professional encryption in the command-response pair layer options.</summary>
		/// <param name="algorithm">Crypto algorithm used in command-response pair layer encryption.</param>
		/// <param name="key">Key number in which 3DES key is referenced.</param>
		protected internal virtual void CmdProEncryption(int key, CryptAlgo algorithm) {
			if(connection.Shared && !connection.Locked)
				throw new CommsException("Encryption requires exclusive access to smart card. Use Lock()");
			// Professional starts use an 8-byte challenge, except OMAC algorithms, which need
			// none.
			int lenR = 8;
			switch(algorithm) {
				case CryptAlgo.OmacAes128:
				case CryptAlgo.OmacAes192:
				case CryptAlgo.OmacAes256:
					lenR = 0;
					break;
			}
			// The professional flag makes IntStartEncryption expect the algorithm byte in the
			// reply and use the professional framing.
			IntStartEncryption(algorithm, key, lenR, StartEncMode.ProfessionalCard);
		}

		/// <summary>Issue multiapplication start encryption in the command-response pair layer options.</summary>
		/// <param name="keyCID">Component identifier of the key with specified CryptAlgo algorithm used in command-response pair layer encryption.</param>
		/// <param name="algorithm">Crypto algorithm used in command-response pair layer encryption.</param>
		/// <param name="lenR">Length of the card challenges (buffers are 64 bit or 4 bytes) - set to zero for random generator.</param>
		protected internal virtual void CmdSMEncryption(int keyCID, CryptAlgo algorithm, int lenR) {
			if(connection.Shared && !connection.Locked)
				throw new CommsException("Encryption requires exclusive access to smart card. Use Lock()");
			// lenR is passed on unchanged; 0 means no terminal challenge is sent, as
			// CmdSMAuthentication uses.
			IntStartEncryption(algorithm, keyCID, lenR, StartEncMode.MultiAppCard);
		}

		/// <summary>Issue multiapplication start of simple session authentication in the command-response pair layer options.</summary>
		/// <param name="keyCID">Component identifier of the key with specified CryptAlgo algorithm used in command-response pair layer encryption.</param>
		/// <param name="algorithm">Crypto algorithm used in command-response pair layer encryption.</param>
		protected internal virtual void CmdSMAuthentication(int keyCID, CryptAlgo algorithm) {
			// Starts a multi-application session with no terminal challenge by calling
			// CmdSMEncryption with lenR 0.
			CmdSMEncryption(keyCID, algorithm, 0);
		}

		/// <summary>Encrypt the command-response pair layer transmission with multiple algorithm
		/// support (Professional 3DES/<c>CryptAlgo.Auto</c>, Enhanced 3DES, DES).</summary>
		/// <param name="keyNum">Key number which you can get from <c>Discover()</c>.</param>
		/// <param name="keyName">EEPROM variable which you can get from <c>Discover()</c>.</param>
		protected internal virtual void AutoEncryption(int keyNum, BasicCardString keyName) {
			// A stored key of 16 or more bytes selects the 3DES path, which first tries the
			// professional start.
			bool threedes = GetKeyLength(keyNum) >= 16;
			try {
				if(threedes) {
					try {
						// The professional start is attempted first; a card that rejects it with
						// swLcLeError is retried with a plain start.
						CmdProEncryption(keyNum, CryptAlgo.Auto);
					} catch(CommsException e) { // Try GXT 3100 format only if 2002 format fails
						// Any other failure is rethrown inside the outer try, so it still reaches
						// the fallback handling below.
						if(e.SW1SW2 == StatusWord.swLcLeError) {
							CmdStartEncryption(keyNum, CryptAlgo.Auto);
						} else {
							throw e;
						}
					}
				} else {
					// Keys shorter than 16 bytes go straight to a plain start with automatic
					// algorithm choice.
					CmdStartEncryption(keyNum, CryptAlgo.Auto);
				}
			} catch(CommsException e) { // Work for BCOS 3.x cards with other key data.
				// swUnknownAlgorithm retries a plain start with SglfsrCrc, and swBadComponentType
				// switches to the multi-application form found by component name.
				switch(e.SW1SW2) { // bad condition of use - MAC stuff fails
					case BasicCard.StatusWord.swUnknownAlgorithm:
						CmdStartEncryption(keyNum, CryptAlgo.SglfsrCrc);
						break;
					case BasicCard.StatusWord.swBadComponentType: // alternative application
						// Resolves the key component's identifier on the card from its name.
						int keyCNum = CmdFindComponent(BasicCard.BasicCards.Components.ComponentType.Key, keyName);
						// Copies the stored key from keyNum to the found identifier, because
						// IntStartEncryption looks the key up by the number it sends, which is the
						// identifier in multi-application mode.
						keys.IndexKey(keyCNum, keyNum);
						// Multi-application starts use an 8-byte challenge for 3DES keys and 4
						// bytes otherwise.
						if(threedes) {
							CmdSMEncryption(keyCNum, CryptAlgo.Auto, 8);
						} else {
							CmdSMEncryption(keyCNum, CryptAlgo.Auto, 4);
						}
						break;
					default:
						throw e;
				}
			}
		}

		/// <summary>Encrypt the command-response pair layer transmission with multiple algorithm
		/// support (Professional 3DES/<c>CryptAlgo.Auto</c>, Enhanced 3DES, DES).</summary>
		/// <param name="keyNum">Key number which you can get from <c>Discover()</c>.</param>
		/// <param name="keyName">EEPROM variable which you can get from <c>Discover()</c>.</param>
		protected internal virtual void AutoEncryption(int keyNum, string keyName) {
			// Encodes the key name as iso-8859-1 before the component lookup.
			AutoEncryption(keyNum, new BasicCardString(keyName, "iso-8859-1"));
		}

		/// <summary>Encrypt command-response pair layer transmission with authentication methods by key component identifier for professional and multiapplication cards.</summary>
		/// <param name="keyCID">Key component identifier in the card EEPROM.</param>
		/// <param name="keyVal">Key value for the multi application command-response pair layer encryption, SetKey(int, byte[]).</param>
		/// <param name="algorithm">Algorithm used.</param>
		protected internal virtual void SMEncryptionByCid(int keyCID, byte[] keyVal, CryptAlgo algorithm) {
			// The key is stored under the component identifier first, because IntStartEncryption
			// looks it up by that number.
			SetKey(keyCID, keyVal);
			// Challenge length follows the algorithm code range: DES codes (below 0x31) give 4
			// bytes, AES and EAX (0x31 to 0x80) give 8, and 0x81 and up gives 0.
			if((int) algorithm < 0x81) {
				if((int) algorithm < 0x31) {
					CmdSMEncryption(keyCID, algorithm, 4);
				} else {
					CmdSMEncryption(keyCID, algorithm, 8);
				}
			} else {
				CmdSMEncryption(keyCID, algorithm, 0);
			}
		}

		/// <summary>Encrypt command-response pair layer transmission with authentication methods by key component name for
		/// professional and multiapplication cards.</summary>
		/// <param name="keyComponent">Key component name in the card EEPROM for 3DES professional card multiple application.</param>
		/// <param name="keyVal">Key value for the multi application command-response pair layer encryption, <see cref="SetKey(int, byte[])"/>.</param>
		/// <param name="algorithm">Algorithm used.</param>
		protected internal virtual void SMEncryptionByName(BasicCardString keyComponent, byte[] keyVal, CryptAlgo algorithm) {
			// The name is resolved on the card to a Key component identifier, and that identifier
			// is used as the key number.
			int keyCID = CmdFindComponent(BasicCard.BasicCards.Components.ComponentType.Key, keyComponent);
			SMEncryptionByCid(keyCID, keyVal, algorithm);
		}

		/// <summary>Encrypt command-response pair layer transmission with authentication methods by key component name for
		/// professional and multiapplication cards.</summary>
		/// <param name="keyComponent">Key component name in the card EEPROM for 3DES professional card multiple application.</param>
		/// <param name="keyVal">Key value for the multi application command-response pair layer encryption, <see cref="SetKey(int, byte[])"/>.</param>
		/// <param name="algorithm">Algorithm used.</param>
		protected internal virtual void SMEncryptionByName(string keyComponent, byte[] keyVal, CryptAlgo algorithm) {
			SMEncryptionByName(new BasicCardString(keyComponent, "iso-8859-1"), keyVal, algorithm);
		}

		#region EndEncryption
		/** Issue end encryption command and response.
		 * @throws CommunicationException transparent from Transmit()
		 * @throws ProcessorCardException if SW1SW2 isn't ok
		 */
		protected internal virtual void CmdEndEncryption() {
			// The end command is still encrypted but its reply is read without decryption, since
			// response decryption is switched off here.
			if(crypt != null)
				crypt.SetCryptOptions(true, false);
			// The finally block re-enables both directions on the crypt object whether the command
			// succeeds or fails.
			try {
				BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEndEncryption);
				cmd.DisableLE();
				BasicCardResponse rsp = DoCommandAndResponse(cmd);
				rsp.CheckSW1SW2();
				// Only a successful end command detaches the crypt and clears the service's
				// encryption state.
				OnResetEncryption();
			} finally {
				if(crypt != null)
					crypt.SetCryptOptions(true, true);
			}
		}
		#endregion

		/// <summary>Issue echo data test command and response.</summary>
		/// <param name="increment">Increment for each byte on the card (0x01 is the normal
		/// byte series increment by 1 for each byte). If increment is 0x00 echo returns the
		/// incoming data buffer without modifications.</param>
		/// <param name="str">Data for the card echo.</param>
		/// <returns>Echoed changed data (of string).</returns>
		protected internal virtual BasicCardString CmdEcho(byte increment, BasicCardString str) {
			// The echo string goes in the data field and the expected reply length equals its
			// length.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEcho);
			if(allowExtendedLength && str.Length > 255)
				cmd.UseExtendedLength = true;
			// P1 carries the increment the card adds to each byte; 0x00 returns the data
			// unchanged.
			cmd.P1 = increment;
			cmd.AppendBasicString(str);
			cmd.LE = str.Length;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			BasicCardString nstr = rsp.FetchBasicString();
			// The reply bytes carry no charset, so the caller's charset is copied onto the echoed
			// string.
			nstr.CharsetID = str.CharsetID;
			return nstr;
		}

		/// <summary>Issue assign NAD command and response.</summary>
		/// <param name="nad">New NAD value</param>
		protected internal virtual void CmdAssignNad(byte nad) {
			// The new NAD value travels in P1 with no data.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsAssignNad);
			cmd.P1 = nad;
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue file IO command and response.</summary>
		/// <param name="syscode">Command for file IO.</param>
		/// <param name="filenum">File number (if not autogenerated) or 0 for autogenerated filenumbers.</param>
		/// <param name="commanddata">Parameters for the file IO command.</param>
		/// <param name="responselen">Expected bytes of response.</param>
		/// <returns>response</returns>
		protected internal virtual byte[] CmdFileIO(byte syscode, byte filenum, byte[] commanddata, byte responselen) {
			// syscode in P1 and file number in P2; the command data is appended as a BasicCard
			// string.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsFileIo);
			// Extended length is used only when enabled and the command data exceeds 255 bytes.
			if(allowExtendedLength) {
				if((commanddata.Length > 255) || (responselen > 255))
					cmd.UseExtendedLength = true;
			}
			cmd.P1 = syscode;
			cmd.P2 = filenum; // file number (if autogen, this is ignored)
			cmd.AppendBasicString(commanddata);
			// Under protocol T=0 a nonzero expected length is raised by one, so asking for 10
			// bytes sends LE 11; 0 is sent as is.
			if((responselen != 0) && (pconn.Protocol == 0)) {
				// with T=0 one additional byte is requested for the response
				responselen++;
			}
			cmd.LE = responselen;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			return rsp.Data;
		}
		#endregion

		#region Authentication
		/** Issue get challenge command and response.
		 * @param challengeLen length of the challenge
		 * @return challenge
		 * @throws CommunicationException transparent from Transmit()
		 * @throws ProcessorCardException if SW1SW2 isn't ok
		 */
		protected internal virtual byte[] CmdGetChallenge(int challengeLen) {
			// The requested challenge length is sent as LE and the returned bytes are passed on
			// without a length check.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsGetChallenge);
			cmd.LE = challengeLen;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			return rsp.Data;
		}

		/// <summary>Issue external authentication command and response.</summary>
		/// <param name="keyCID">Key component identifier of the key used for authentication with specified algorithm.</param>
		/// <param name="algorithm">Algorithm used.</param>
		/// <param name="response">The answer generated from the external challenge using the supplied crypto algorithm.</param>
		protected internal virtual void CmdExternalAuthenticate(int keyCID, CryptAlgo algorithm, byte[] response) {
			// Key identifier in P1P2, then the algorithm byte and the terminal's encrypted answer;
			// the card replies with a status word only.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsExternalAuthenticate);
			// Only the low 16 bits of the identifier are sent, as in the other component-based
			// commands.
			cmd.P1P2 = (short) (keyCID & 0xffff);
			cmd.AppendBasicByte((byte) ((int) algorithm & 0xff));
			cmd.AppendBasicString(response);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue internal authentication command and response.</summary>
		/// <param name="keyCID">Key component identifier of the key used for authentication with specified algorithm.</param>
		/// <param name="algorithm">Algorithm used.</param>
		/// <param name="challenge">A random number used as challenge (with the length of the algorithm block length).</param>
		/// <returns>Challenge answer data generated by the smart card.</returns>
		protected internal virtual byte[] CmdInternalAuthenticate(int keyCID, CryptAlgo algorithm, byte[] challenge) {
			// Same layout as external authenticate, but the data after the algorithm byte is the
			// terminal's challenge.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsInternalAuthenticate);
			cmd.P1P2 = (short) (keyCID & 0xffff);
			cmd.AppendBasicByte((byte) ((int) algorithm & 0xff));
			cmd.AppendBasicString(challenge);
			// LE equals the challenge length because InternalAuthenticate compares the card's
			// answer with a locally encrypted block of the same size.
			cmd.LE = challenge.Length;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			return rsp.Data;
		}

		/// <summary>Issue verify signature command and response.</summary>
		/// <param name="keyCID">Key component identifier of the key used for verification.</param>
		/// <param name="password">Verification hint code word (e.g. password) to be verified.</param>
		protected internal virtual void CmdVerify(int keyCID, BasicCardString password) {
			// Key identifier in P1P2 and the password as a BasicCard string; no reply data.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsVerify);
			cmd.P1P2 = (short) (keyCID & 0xffff);
			cmd.AppendBasicString(password);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}
		#endregion

		#region Virtual Machine
		/// <summary>Issue get free memory command and response.</summary>
		/// <returns>AFL card virtual machine parameters</returns>
		protected internal virtual int[] CmdGetFreeMemory() {
			// LE 4 asks for two 16-bit values, each masked to 0..65535.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsGetFreeMemory);
			cmd.LE = 0x04;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			int[] res = new int[2];
			res[0] = rsp.FetchBasicInteger() & 0xffff;
			res[1] = rsp.FetchBasicInteger() & 0xffff;
			return res;
		}

		/// <summary>Issue select application command and response.</summary>
		/// <param name="filename">Name of the application file to be selected.</param>
		protected internal virtual void CmdSelectApplication(BasicCardString filename) {
			// The application file name is the only data; Init calls this when the selector chose
			// a file.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsSelectApplication);
			cmd.AppendBasicString(filename);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}
		#endregion

		#region Component Commands
		/// <summary>Issue create component command and response.</summary>
		/// <param name="componentType">Component type to be created.</param>
		/// <param name="pathname">Path and filename of the component to be created.</param>
		/// <param name="attributes">Pathname specific attributes (e.g. acl for directories
		/// and pointers for keys).</param>
		/// <param name="data">Data of the component.</param>
		/// <returns>Created component's identifier.</returns>
		protected internal virtual int CmdCreateComponent(Components.ComponentType componentType, BasicCardString pathname,
		                                                  byte[] attributes, byte[] data) {
			// Component type in P1; the data field carries the pathname and attribute length
			// bytes, then the pathname, the attributes and the component data.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsCreateComponent);
			cmd.P1 = (byte) componentType;
			// The pathname's length, cut to its low byte.
			cmd.AppendBasicByte((byte) (pathname.Length & 0xff));
			// The attributes' length byte cut to 8 bits; a null attributes array is sent as a
			// single 0 length byte.
			if(attributes != null) {
				cmd.AppendBasicByte((byte) (attributes.Length & 0xff));
			} else {
				cmd.AppendBasicByte(0);
			}
			cmd.Append(pathname.Characters);
			if(attributes != null)
				cmd.Append(attributes);
			cmd.AppendBasicString(data);
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			// The reply is the new component's 16-bit identifier, masked to 0..65535.
			return rsp.FetchBasicInteger() & 0xffff;
		}

		/// <summary>Issue delete component command and response.</summary>
		/// <param name="CID">Component identifier of the component to be deleted.</param>
		protected internal virtual void CmdDeleteComponent(int CID) {
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsDeleteComponent);
			// The identifier's low 16 bits go in P1P2; deleting expects no reply data.
			cmd.P1P2 = (short) (CID & 0xffff);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue write component attributes command and response.</summary>
		/// <param name="CID">Component identifier of the component.</param>
		/// <param name="attributes">Component attributes structure to be written.</param>
		protected internal virtual void CmdWriteComponentAttr(int CID, byte[] attributes) {
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsWriteComponentAttr);
			cmd.P1P2 = (short) (CID & 0xffff);
			cmd.AppendBasicString(attributes);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue read component attributes command and response.</summary>
		/// <param name="CID">Component identifier of the component.</param>
		/// <returns>Attributes for the specified component.</returns>
		protected internal virtual byte[] CmdReadComponentAttr(int CID) {
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsReadComponentAttr);
			cmd.P1P2 = (short) (CID & 0xffff);
			// LE 0 leaves the attribute size open, and the reply bytes are returned unparsed.
			cmd.LE = 0;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			return rsp.Data;
		}

		/// <summary>Issue write component data command and response.</summary>
		/// <param name="CID">Component identifier of the object to be modified.</param>
		/// <param name="data">Data structure to be written.</param>
		protected internal virtual void CmdWriteComponentData(int CID, byte[] data) {
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsWriteComponentData);
			cmd.P1P2 = (short) (CID & 0xffff);
			cmd.AppendBasicString(data);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue read component data command and response.</summary>
		/// <param name="CID">Component identifier of the object to be read.</param>
		/// <returns>Data from the specified component.</returns>
		protected internal virtual byte[] CmdReadComponentData(int CID) {
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsReadComponentData);
			cmd.P1P2 = (short) (CID & 0xffff);
			cmd.LE = 0;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			return rsp.Data;
		}

		/// <summary>Issue find component identifier of the component identified by
		/// pathname command and response.</summary>
		/// <param name="componentType">Component type to find.</param>
		/// <param name="pathname">Path and filename of the component to look for.</param>
		/// <returns>Component identifier for the path and filename.</returns>
		protected internal virtual int CmdFindComponent(Components.ComponentType componentType, BasicCardString pathname) {
			// Component type in P1 and the pathname as data.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsFindComponent);
			cmd.P1 = (byte) componentType;
			cmd.AppendBasicString(pathname);
			// LE 2 asks for exactly one 16-bit identifier; AutoEncryption, the SMEncryptionByName
			// methods and both authentication helpers depend on this lookup.
			cmd.LE = 2;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			int CID = rsp.FetchBasicInteger() & 0xffff;
			return CID;
		}

		/// <summary>Issue component name command and response.</summary>
		/// <param name="CID">Identifier of the component for name request.</param>
		/// <returns>Full pathname and filename of a component in the card.</returns>
		protected internal virtual BasicCardString CmdComponentName(int CID) {
			// The identifier goes in P1P2 with an open LE; the reply is read as a BasicCard string
			// holding the full path.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsComponentName);
			cmd.P1P2 = (short) (CID & 0xffff);
			cmd.LE = 0;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			return rsp.FetchBasicString();
		}

		/// <summary>Issue grant privilege command and response.</summary>
		/// <param name="privilegeCID">Privilege identifier, which is to be applied for the granted rights to the filename.</param>
		/// <param name="filename">Filename to which the rights of the privileged component are to be copied.</param>
		protected internal virtual void CmdGrantPrivilege(int privilegeCID, BasicCardString filename) {
			// The privilege identifier goes in P1P2 and the target filename is the data.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsGrantPrivilege);
			cmd.P1P2 = (short) (privilegeCID & 0xffff);
			cmd.AppendBasicString(filename);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue authenticate file command and response.</summary>
		/// <param name="keyCID">Component identifier of the key used for authentication (must be privileged and specify CryptAlgo.Md5).</param>
		/// <param name="signature">File signature, result of the authentication via crypto checksum on the corresponding linear fixed file.</param>
		protected internal virtual void CmdAuthenticateFile(int keyCID, byte[] signature) {
			// Key identifier in P1P2 and the file signature as data; the card answers with a
			// status word only.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsAuthenticateFile);
			cmd.P1P2 = (short) (keyCID & 0xffff);
			cmd.AppendBasicString(signature);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue read rights list command and response.</summary>
		/// <param name="start">Start record number to be returned.</param>
		/// <param name="nmax">Number of records to be returned in the response APDU.</param>
		/// <param name="filename">Filename of the file, whose rights list is to be read.</param>
		/// <returns>List of IDs of privileges assigned to a specified file.</returns>
		protected internal virtual int[] CmdReadRightsList(int start, int nmax, BasicCardString filename) {
			// The start record goes in P1 cut to one byte, and the filename as data.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsReadRightsList);
			cmd.P1 = (byte) (start & 0xff);
			cmd.AppendBasicString(filename);
			// Each entry is 2 bytes, so LE is twice the requested count; nmax 5 gives LE 10.
			cmd.LE = nmax * 2;
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
			// The entry count comes from the actual reply length, so a reply of 6 bytes yields
			// three identifiers even if more were requested, and a trailing odd byte is ignored.
			int nentries = rsp.Length / 2;
			int[] prvs = new int[nentries];
			for(int i = 0; i < nentries; i++) prvs[i] = rsp.FetchBasicInteger() & 0xffff;
			return prvs;
		}

		/// <summary>Issue load sequence command and response.</summary>
		/// <param name="phase">Load sequence phase (load or finish).</param>
		protected internal virtual void CmdLoadSequence(LoadSequencePhase phase) {
			// The phase value is cast to a byte and sent in P1.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsLoadSequence);
			cmd.P1 = (byte) phase;
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}
		#endregion

		#region Secure Transport
		/// <summary>Issue secure transport start session command and response.</summary>
		/// <param name="keyCID">Key component identifier (must be privileged), which is to be used for encryption of the AUT file.</param>
		/// <param name="algorithm">CryptAlgo value specifying the algorithm to be used in chaining mode for encryption of the AUT file.</param>
		/// <param name="nonce">Random number used as nonce from the terminal.</param>
		protected internal virtual void CmdSecureTransportStartSession(int keyCID, CryptAlgo algorithm, byte[] nonce) {
			// Key identifier in P1P2, algorithm code as a byte, then the terminal nonce.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsSecureTransport);
			cmd.P1P2 = (short) (keyCID & 0xffff);
			cmd.AppendBasicByte((byte) ((int) algorithm & 0xff));
			cmd.AppendBasicString(nonce);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}

		/// <summary>Issue secure transport end session command and response.</summary>
		protected internal virtual void CmdSecureTransportEndSession() {
			// Uses the same instruction as the start with no P1P2 and no data.
			BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsSecureTransport);
			cmd.DisableLE();
			BasicCardResponse rsp = DoCommandAndResponse(cmd);
			rsp.CheckSW1SW2();
		}
		#endregion

		#region Key & Authenticate Helper
		/// <summary>Provide an encryption key that is used for encryption functions.</summary>
		/// <param name="keyNumber">Key number.</param>
		/// <param name="key">Key data.</param>
		protected void SetKey(int keyNumber, byte[] key) {
			// Stores the key in the key store; passing null removes the entry for that number.
			keys.SetKey(keyNumber, key);
		}

		/// <summary>Provide an encryption key that is used for encryption functions.</summary>
		/// <param name="keyComponent">Key component name.</param>
		/// <param name="key">Key data.</param>
		protected void SetKey(string keyComponent, byte[] key) {
			// Component names are uppercased in the store, so lookups by name ignore case.
			keys.SetKey(keyComponent, key);
		}

		/// <summary>Provide an encryption key that is used for encryption functions.</summary>
		/// <param name="keyComponent">Key component name.</param>
		/// <param name="key">Key data.</param>
		protected void SetKey(BasicCardString keyComponent, byte[] key) {
			// BasicCardString names are turned into text with ToString before the uppercase lookup
			// key is built.
			keys.SetKey(keyComponent.ToString(), key);
		}

		/// <summary>Compute a customer key according to KDP specification.</summary>
		/// <param name="termKdp">Terminal KDP (32bytes)</param>
		/// <param name="cardKdp">Optional card KDP or <c>null</c> if none (32 bytes).</param>
		/// <returns>Custom encryption key (24bytes, 192bit)</returns>
		protected byte[] ComputeTestCustomerKeyFromKdp(IList<byte> termKdp, IList<byte> cardKdp) {
			// A terminal KDP is required; the card KDP is optional and counts as zero bytes when
			// null.
			if (termKdp == null)
				throw new ArgumentNullException("termKdp");

			// The secret is 32 bytes; KDP bytes beyond 32 are ignored and missing ones count as 0.
			var secret = new byte[32];
			for (var i = 0; i < secret.Length; i++) {
				byte a, b;

				// Terminal and card KDP bytes are combined by XOR, so 0x5A and 0x0F give 0x55.
				if (termKdp.Count > i) a = termKdp[i]; else a = 0;
				if (cardKdp != null && cardKdp.Count > i) b = cardKdp[i]; else b = 0;
				secret[i] = (byte)(a ^ b);
			}
			// The 32-byte XOR result is hashed with SHA-256 to a 32-byte digest.
			var sha = System.Security.Cryptography.SHA256.Create();
			var customSecret = sha.ComputeHash(secret);
			// The digest is then encrypted with AES in ECB mode using a 192-bit key, and the
			// resulting bytes are returned.
			var aes = System.Security.Cryptography.Rijndael.Create();
			aes.Mode = System.Security.Cryptography.CipherMode.ECB;
			aes.KeySize = 192;
			aes.Key = new byte[24];
			return aes.CreateEncryptor().TransformFinalBlock(customSecret, 0, customSecret.Length);
		}

		/// <summary>Provide a customer key that is used with KDP procedures.</summary>
		/// <param name="key">Customer key.</param>
		protected void SetCustomerKey(byte[] key) {
			// Stores a copy of the array, so later changes to the caller's array do not affect the
			// stored customer key.
			keys.SetCustomerKey(key);
		}

		/// <summary>Get the length of a key used.</summary>
		/// <param name="keyNumber">Key number.</param>
		protected int GetKeyLength(int keyNumber) {
			// Returns 0 when no key is stored; AutoEncryption and IntStartEncryption use this to
			// choose between DES and 3DES.
			byte[] key = keys.GetKey(keyNumber);
			if (key == null) return 0; else return key.Length;
		}

		/// <summary>Get the length of a key used.</summary>
		/// <param name="keyComponent">Key component name.</param>
		private int GetKeyLength(string keyComponent) {
			byte[] key = keys.GetKey(keyComponent);
			if (key == null) return 0; else return key.Length;
		}

		/// <summary>Get the length of the customer key.</summary>
		protected int GetCustomerKeyLength() {
			// Returns 0 when no customer key was set.
			byte[] key = keys.GetCustomerKey();
			if (key == null) return 0; else return key.Length;
		}

		/// <summary>Enumerated values used for start encryption.</summary>
		[Flags]
		private enum StartEncMode {
			/// <summary>No special mode.</summary>
			Default = 0,

			/// <summary>Use professional card.</summary>
			ProfessionalCard = 0x01,

			/// <summary>Multiapplication card (for cryptographic algorithms).</summary>
			MultiAppCard = 0x02,

			/// <summary>Use KDP (with customer key).</summary>
			KdpMode = 0x04,

			/// <summary>Key diversification with card KDP.</summary>
			WithCardKdp = 0x08,

			/// <summary>Key diversification with terminal KDP.</summary>
			WithTermKdp = 0x10
		}

		/// <summary>Indicates whether the current encryption uses KDP.</summary>
		protected bool CustomerKeyEncryption {
			get { return kdpCrypto; }
		}

		/// <summary>Key number currently in use for encryption.</summary>
		protected int KeyNumber {
			get { return key; }
		}

		/// <summary>Crypto algorithm currently in use.</summary>
		protected CryptAlgo Algorithm {
			get { return algo; }
		}

		/// <summary>BasicCard filesystem accessor (lazily created).</summary>
		protected internal virtual FileSys.BasicCardFileIO FileIO {
			// The lock makes the lazy creation happen once even when several threads read the
			// property.
			get {
				lock(this) {
					if(fileio == null)
						fileio = new FileSys.BasicCardFileIO(this);
					return fileio;
				}
			}
		}

		/// <summary>Create a crypt from the key block store
		/// with the corresponding algorithm.</summary>
		private Crypto.Messaging.BlockCrypt CreateCrypt(CryptAlgo algorithm, byte[] key) {
			// Only TripleDes, Des and the three OMAC AES codes give a block cipher here; any other
			// algorithm raises swUnknownAlgorithm.
			int keylen;
			Crypto.Messaging.BaseAlgorithm base_;
			switch(algorithm) {
				case CryptAlgo.TripleDes: keylen = 0x10; base_ = Crypto.Messaging.BaseAlgorithm.TripleDes; break;
				case CryptAlgo.Des:       keylen = 0x08; base_ = Crypto.Messaging.BaseAlgorithm.Des; break;
				case CryptAlgo.OmacAes128: keylen = 0x10; base_ = Crypto.Messaging.BaseAlgorithm.Aes; break;
				case CryptAlgo.OmacAes192: keylen = 0x18; base_ = Crypto.Messaging.BaseAlgorithm.Aes; break;
				case CryptAlgo.OmacAes256: keylen = 0x20; base_ = Crypto.Messaging.BaseAlgorithm.Aes; break;
				default: throw new CardServiceException(StatusWord.swUnknownAlgorithm);
			}
			// A null key raises swKeyNotFound and a key shorter than the algorithm's length raises
			// swKeyTooShort.
			if(key == null) throw new CardServiceException(StatusWord.swKeyNotFound);
			if(key.Length < keylen) throw new CardServiceException(StatusWord.swKeyTooShort);
			byte[] keydata = key;
			// Longer keys are cut to the needed length, so a 24-byte key used with TripleDes keeps
			// its first 16 bytes.
			if(key.Length > keylen) {
				keydata = new byte[keylen];
				Array.Copy(key, 0, keydata, 0, keylen);
			}
			return new Crypto.Messaging.BlockCrypt(base_, keydata);
		}

		/// <summary>Internal authenticate the card.</summary>
		/// <param name="keyComponent">Key to be used for authentication.</param>
		/// <param name="algorithm">Algorithm used.</param>
		protected internal virtual void InternalAuthenticate(BasicCardString keyComponent, CryptAlgo algorithm) {
			// The key component is found on the card first, so a missing component fails before
			// any local key check.
			int keyCID = CmdFindComponent(Components.ComponentType.Key, keyComponent);
			// The stored key is looked up by name first and, when absent, by the card identifier.
			byte[] keyEnc = keys.GetKey(keyComponent.ToString());
			if(keyEnc == null)
				keyEnc = keys.GetKey(keyCID);
			if(keyEnc == null)
				throw new CardServiceException(StatusWord.swKeyNotLoaded);
			// The local cipher decides the block length, which sets the challenge size; DES gives
			// 8 bytes.
			Crypto.Messaging.BlockCrypt cr = CreateCrypt(algorithm, keyEnc);
			int blocklen = cr.BlockLen;
			byte[] ra = new byte[blocklen];
			random.GetBytes(ra);
			// The plain challenge is sent; the card answers with the challenge encrypted under its
			// key.
			byte[] rb = CmdInternalAuthenticate(keyCID, algorithm, ra);
			// Encrypts the challenge in place, so ra now holds the value the card should have
			// returned.
			cr.Encrypt(ra, 0);
			// A missing reply, a length mismatch or any differing byte raises swBadAuthenticate.
			if((rb == null) || (rb.Length != ra.Length))
				throw new CardServiceException(StatusWord.swBadAuthenticate);
			for(int i = 0; i < rb.Length; i++) {
				if(rb[i] != ra[i]) throw new CardServiceException(StatusWord.swBadAuthenticate);
			}
		}

		/// <summary>Internal authenticate the card.</summary>
		/// <param name="keyComponent">Key to be used for authentication.</param>
		/// <param name="algorithm">Algorithm used.</param>
		protected internal virtual void InternalAuthenticate(string keyComponent, CryptAlgo algorithm) {
			BasicCardString bc = new BasicCardString(keyComponent, "iso-8859-1");
			InternalAuthenticate(bc, algorithm);
		}

		/// <summary>External authenticate to the card.</summary>
		/// <param name="keyComponent">Key to be used for authentication.</param>
		/// <param name="algorithm">Algorithm used.</param>
		protected internal virtual void ExternalAuthenticate(BasicCardString keyComponent, CryptAlgo algorithm) {
			// Same key lookup as InternalAuthenticate: card identifier first, then stored key by
			// name, then by identifier.
			int keyCID = CmdFindComponent(Components.ComponentType.Key, keyComponent);
			byte[] keyEnc = keys.GetKey(keyComponent.ToString());
			if(keyEnc == null)
				keyEnc = keys.GetKey(keyCID);
			if(keyEnc == null)
				throw new CardServiceException(StatusWord.swKeyNotLoaded);
			Crypto.Messaging.BlockCrypt cr = CreateCrypt(algorithm, keyEnc);
			int blocklen = cr.BlockLen;
			// The card's challenge is requested at the cipher's block length.
			byte[] ra = CmdGetChallenge(blocklen);
			// The challenge is encrypted in place and sent back as the answer; the card reports a
			// mismatch through the status word.
			cr.Encrypt(ra, 0);
			CmdExternalAuthenticate(keyCID, algorithm, ra);
		}

		/// <summary>External authenticate the card.</summary>
		/// <param name="keyComponent">Key to be used for authentication.</param>
		/// <param name="algorithm">Algorithm used.</param>
		protected internal virtual void ExternalAuthenticate(string keyComponent, CryptAlgo algorithm) {
			BasicCardString bc = new BasicCardString(keyComponent, "iso-8859-1");
			ExternalAuthenticate(bc, algorithm);
		}
		#endregion

		#region Useful encryption functions
		/// <summary>
		/// Promotes a command to extended length when its LE or LC lies within one block of 256,
		/// since wrapping adds up to a block; with a 16-byte block, LE 240 already triggers it.
		/// </summary>
		private ProcessorCards.CommandApdu MakeExtended(ProcessorCards.CommandApdu cmd, int blocklen) {
			if(cmd.LE >= (256 - blocklen) || cmd.ExtendedLC >= (256 - blocklen)) {
				if(AllowExtendedLength) {
					// Commands already using extended LC and LE are returned as they are;
					// otherwise a new extended command is built with the same header, data, LE and
					// logging flag.
					if(!cmd.UseExtendedLC || !cmd.UseExtendedLE) {
						ProcessorCards.CommandApdu ncmd = new ProcessorCards.CommandApdu(
							cmd.CLA, cmd.INS, cmd.P1, cmd.P2);
						ncmd.UseExtendedLength = true;
						ncmd.Append(cmd.IData);
						ncmd.LE = cmd.LE;
						ncmd.DoNotLog = cmd.DoNotLog;
						return ncmd;
					}
				}
			}
			return cmd;
		}

		private static void ApduFieldAdd(byte[] field, byte add) {
			int f = field[field.Length - 1] + add;
			if(f > 0xff) {
				field[field.Length - 2]++;
				field[field.Length - 1] = (byte) (f & 0xff);
			} else {
				field[field.Length - 1] = (byte) f;
			}
		}

		/// <summary>
		/// Writes value big-endian into len bytes, so value 0x0123 with len 2 gives {0x01, 0x23},
		/// and len 1 keeps only the low byte.
		/// </summary>
		private static byte[] MakeField(int value, int len) {
			byte[] n = new byte[len];
			for(int j = n.Length - 1; j >= 0; j--) {
				n[j] = (byte) (value & 0xff);
				value >>= 8;
			}
			return n;
		}

		private static byte[] MakeLcField(ProcessorCards.CommandApdu cmd) {
			return MakeField(cmd.ExtendedLC, cmd.UseExtendedLC ? 3 : 1);
		}

		/// <summary>
		/// A disabled LE is encoded as 0; the field is 2 bytes when the command uses extended LE
		/// and 1 byte otherwise.
		/// </summary>
		private static byte[] MakeLeField(ProcessorCards.CommandApdu cmd) {
			return MakeField(cmd.IsLEDisabled ? 0 : cmd.LE, cmd.UseExtendedLE ? 2 : 1);
		}
		#endregion

		/// <summary>This class handles the key storage. This interim class is necessary because
		/// <see cref="ICommandAndResponseCrypt"/> should not rely on a service or session to provide keys.</summary>
		private class BCKeyStore : IDisposable {
			/// <summary>
			/// Numbered keys and uppercase name keys share this table; int and string keys never
			/// compare equal, so they do not collide.
			/// </summary>
			IDictionary store = new Hashtable();
			/// <summary>
			/// Customer key used by KDP starts; set only through SetCustomerKey, which stores a
			/// copy.
			/// </summary>
			byte[] ck;
			/// <summary>
			/// Guards Dispose so the zeroing runs once even with concurrent calls.
			/// </summary>
			object dispSync = new object();
			bool disposed;

			/// <summary>
			/// Every write goes through here: after Dispose it throws ObjectDisposedException, a
			/// null key removes the entry, and any other value replaces the previous one.
			/// </summary>
			private void IntSetKey(object id, object encryptionKey) {
				if(disposed) throw new ObjectDisposedException("BasicCard Keystore");
				// The caller's array is stored by reference, so later changes to it and the
				// zeroing in Dispose affect the same bytes.
				if(encryptionKey == null) {
					store.Remove(id);
				} else {
					store[id] = encryptionKey;
				}
			}

			/// <summary>Set key by number.</summary>
			public void SetKey(int keynumber, byte[] encryptionKey) {
				IntSetKey(keynumber, encryptionKey);
			}

			/// <summary>Set key by key component name.</summary>
			public void SetKey(string keyComponent, byte[] encryptionKey) {
				// Uppercasing makes names that differ only in case share one entry; ToUpper uses
				// the current culture.
				string upper = keyComponent.ToUpper();
				IntSetKey(upper, encryptionKey);
			}

			/// <summary>Set customer key.</summary>
			public void SetCustomerKey(byte[] encryptionKey) {
				if(disposed) throw new ObjectDisposedException("BasicCard Keystore");
				// Clone on a byte array gives a separate copy; a null argument fails at this call.
				ck = (byte[])encryptionKey.Clone();
			}

			/// <summary>Move key from old key number to new key number.</summary>
			public void IndexKey(int newKeynumber, int oldKeynumber) {
				// Copies the reference stored under the old number to the new number; both entries
				// then share the same array, and a missing old key raises swKeyNotLoaded.
				object keydata = GetKey(oldKeynumber);
				if(keydata == null)
					throw new CardServiceException(StatusWord.swKeyNotLoaded);
				IntSetKey(newKeynumber, keydata);
			}

			/// <summary>Get key for a number.</summary>
			public byte[] GetKey(int keynumber) {
				if(disposed) throw new ObjectDisposedException("BasicCard Keystore");
				// Missing numbers return null, which callers turn into swKeyNotLoaded or length 0.
				return (byte[])store[keynumber];
			}

			/// <summary>Get key for a key component path name.</summary>
			public byte[] GetKey(string keyComponent) {
				if(disposed) throw new ObjectDisposedException("BasicCard Keystore");
				string upper = keyComponent.ToUpper();
				return (byte[])store[upper];
			}

			/// <summary>Get the stores customer key.</summary>
			public byte[] GetCustomerKey() {
				if(disposed) throw new ObjectDisposedException("BasicCard Keystore");
				return ck;
			}

			/// <summary>Clear all crypt data in the store.</summary>
			public void Dispose() {
				// Overwrites the customer key and all stored key arrays with zeros, then marks the
				// store disposed so later reads and writes throw.
				byte[] data;
				// The disposed flag is checked and set inside the lock, so a second call does
				// nothing.
				lock(dispSync) {
					if(!disposed) {
						disposed = true;
						data = ck;
						if(data != null) {
							for(int i = 0; i < data.Length; i++) data[i] = 0;
						}
						// Entries that share an array through IndexKey are zeroed twice, which has
						// the same result.
						foreach(byte[] key in store.Values) {
							data = key;
							if(data != null) {
								for(int i = 0; i < data.Length; i++) data[i] = 0;
							}
						}
					}
				}
			}
		}

		/// <summary>Selector for the AFLClassXCardService.</summary>
		[Serializable]
		[CLSCompliant(true)]
		public abstract class AbstractBasicCardSelector : ProcessorCards.ProcessorCardSelector {
			/// <summary>
			/// All checks start off; BasicCardSelector turns ATR checking on, and setting
			/// ApplicationID turns identifier checking on.
			/// </summary>
			private bool checkATR = false;
			private bool checkApplicationID = false;
			private bool checkCustom = false;
			private bool checkCardID = false;
			/// <summary>Service revceiving the selector's results.</summary>
			protected AbstractBasicCardService service;

			/// <summary>Wether to accept cards with wrong processor card ATRs
			/// (default is not).</summary>
			protected bool CheckAtr {
				get { return checkATR; }
				set { checkATR = value; }
			}
			/// <summary>Wether the card's AFL ID shall be accepted (default is no).</summary>
			protected bool CheckApplicationID {
				get { return checkApplicationID; }
				set { checkApplicationID = value; }
			}
			/// <summary>Wether custom checking shal be performed (default is no).</summary>
			protected bool CheckCustom {
				get { return checkCustom; }
				set { checkCustom = value; }
			}
			/// <summary>wether the card identifier shal be accepted (default is no).</summary>
			protected bool CheckCardID {
				get { return checkCardID; }
				set { checkCardID = value; }
			}
			/// <summary>
			/// Stays true until SelectApplication ties the service to one application file.
			/// </summary>
			private bool canShare = true;

			/// <summary>Set the service to be notified by the selector.</summary>
			public AbstractBasicCardSelector(AbstractBasicCardService service) {
				// The selector keeps its service so a chosen application file can be written into
				// it.
				this.service = service;
			}

			/// <summary>Test a provided ATR for acceptance (only if ATR checking is activated).</summary>
			/// <param name="atr">ATR to be tested.</param>
			/// <returns>(default is not).</returns>
			protected virtual bool AcceptThisAtr(BasicCard.ProcessorCards.ProcessorCardAtr atr) {
				// The default Accept methods return false, so enabling a check without overriding
				// its method rejects every card.
				return false;
			}

			/// <summary>Test a provided card identifier for acceptance (only if checking
			/// is activated).</summary>
			/// <param name="appId">Card identifier to be tested.</param>
			/// <returns>Test result.</returns>
			protected virtual bool AcceptThisApplicationID(BasicCardString appId) {
				return false;
			}

			/// <summary>Tests a provided card identifier for acceptance (only if checking
			/// is activated).</summary>
			/// <param name="cardID">Card identifier to be tested.</param>
			/// <returns>Test result.</returns>
			protected virtual bool AcceptThisCard(BasicCardString cardID) {
				return false;
			}

			/// <summary>Tests a provided card service for acceptance (only if checking
			/// is activated).</summary>
			/// <param name="service">Card service to be tested (own service).</param>
			/// <returns>Test result.</returns>
			protected virtual bool AcceptThisCard(AbstractBasicCardService service) {
				return false;
			}

			/// <summary>Select a specific application in the card to be notified for sure.</summary>
			/// <param name="service">Service to be notified (check service identity!)</param>
			/// <param name="applicationFileName">File name of application file.</param>
			protected void SelectApplication(AbstractBasicCardService service, BasicCardString applicationFileName) {
				// The file name goes to the service bound at construction, not to the service
				// argument; that service's Init selects the file later.
				this.service.applicationFile = applicationFileName;
				canShare = false;
			}

			/// <summary>Perform filtering of the card (sorting by ATR history bytes,
			/// optionally sorting by application identifier).</summary>
			public override bool WantThisCard(Terminals.ICardReader reader)	{
				// Readers without a processor card ATR are rejected before any connection is
				// opened.
				BasicCard.ProcessorCards.ProcessorCardAtr atr = GetProcessorCardAtr(reader);
				if (atr == null)
					return false;

				// The ATR test runs first because it needs no card commands.
				if (checkATR && !AcceptThisAtr(atr))
					return false;

				// A temporary BasicCardService runs the test commands; it is marked as not needing
				// exclusive access so it can connect in shared mode.
				AbstractBasicCardService service = null;
				Terminals.ICardConnection conn = null;
				try {
					service = new AbstractBasicCardService();
					// The flag is set before Init so the temporary service does not demand
					// exclusive access during the tests.
					service.doesNeedExclusiveConnection = false;

					// A connection is opened only when a check needs card commands; ATR-only
					// selection never connects.
					if (checkApplicationID || checkCardID || checkCustom) {
						conn = reader.Connect(true);
						service.Init(conn);
					}

					// The card ID is read with type 2; a CommsException leaves it null, and the
					// null is still passed to AcceptThisCard.
					if (checkCardID) {
						BasicCardString appID = null;
						// Only CommsException is swallowed here; other exceptions leave
						// WantThisCard.
						try {
							appID = service.CmdGetApplicationID(0, 2);
						} catch(CommsException) {}
						if (!AcceptThisCard(appID))
							return false;
					}

					// Application identifiers are scanned from index 0 upward until one is
					// accepted or the card ends the list.
					if (checkApplicationID) {
						// Scan through all application identifiers on the card for a usable one.
						bool useApplicationID = true;
						bool selected = false;
						bool hasSelected = false;
						int idxApplicationID = 0;

						// Each pass reads the identifier at the current index; an accepted one
						// causes its file name to be read with type 1 and stored through
						// SelectApplication.
						while (useApplicationID && !selected) {
							try {
								BasicCardString appID = service.CmdGetApplicationID(idxApplicationID, 0);
								if (AcceptThisApplicationID(appID)) {
									selected = true;
								}
								if (selected) {
									if (idxApplicationID == 0) {
										hasSelected = true;
									}
									// A second command fetches the application file name for the
									// same index.
									BasicCardString fileName = service.CmdGetApplicationID(idxApplicationID, 1);
									SelectApplication(service, fileName);
									hasSelected = true;
								}
							} catch(CommsException e) {
								// Card errors decide whether scanning continues; the index is
								// advanced in every case.
								switch (e.SW1SW2) {
									case BasicCard.StatusWord.swApplicationNotFound:
										// Application-not-found at index 0 still lets the scan try
										// index 1; at any later index it ends the scan, so a card
										// with its match at index 1 is still found.
										if (idxApplicationID > 0) {
											useApplicationID = false;
										}
										break;
									// A P1/P2 error ends the scan at once.
									case BasicCard.StatusWord.swP1P2Error:
										useApplicationID = false;
										break;
									// Other status words are logged and end the scan without
									// accepting the card.
									default:
										Logging.BasicCardLogger.Instance.LogException(GetType().Name, "WantThisCard", e);
										useApplicationID = false;
										break;
								}
							}
							idxApplicationID++;
						}
						// The card is rejected unless an identifier was accepted and its file name
						// was selected.
						if (!(selected && hasSelected)) {
							return false;
						}

					}

					// The custom test receives the connected temporary service, so it can send its
					// own commands.
					if (checkCustom && !AcceptThisCard(service)) {
						return false;
					}

					return true;

				} catch(CommsException e) {
					Logging.BasicCardLogger.Instance.Log(Logging.BasicCardLogLevel.Finer,
					                                     "Card not accepted because of CommsException {0}", e);
					return false;
				} finally {
					// The temporary connection is released on every exit path, including early
					// rejections; release errors are logged and do not change the result.
					if (conn != null) {
						try {
							// Dispose(false) releases the connection without resetting the card,
							// judging by the argument's use here.
							conn.Dispose(false);
						} catch(Terminals.CardReaderException e) {
							Logging.BasicCardLogger.Instance.LogException(GetType().Name, "WantThisCard", e);
						}
					}
				}
			}

			/// <summary>Get wether this service's associate will operate with multiple card services
			/// (usually <c>true</c>, but can be <c>false</c> if a specific application file is used).</summary>
			/// <value><c>true</c> if the service will operate with multiple card services.</value>
			public override bool CanShare	{
				// Sharing is refused once an application file was chosen or when the service needs
				// an exclusive connection.
				get	{
					bool result = canShare;
					if (service != null) {
						result &= !service.NeedExclusiveConnection;
					}
					return result;
				}
			}
		}

		/// <summary>BasicCard card selector.</summary>
		[Serializable]
		[CLSCompliant(true)]
		public class BasicCardSelector : AbstractBasicCardSelector {
			BasicCardString appId;
			byte[] atrHistory, atrHistMask;

			/// <summary>New BasicCardSelector.</summary>
			/// <param name="service">Connected service.</param>
			public BasicCardSelector(AbstractBasicCardService service) : base(service) {
				// ATR checking is on by default, but AcceptThisAtr accepts any card while no
				// history bytes are set.
				CheckAtr = true;
			}

			/// <summary>Card application identifier.</summary>
			public BasicCardString ApplicationID {
				get {
					return appId;
				}
				set {
					// The lock keeps the identifier and its check flag consistent with
					// AcceptThisApplicationID, which reads under the same lock.
					lock (this) {
						appId = value;
						// Assigning null turns identifier checking off again.
						CheckApplicationID = null != appId;
					}
				}
			}
			/// <summary>Historical ATR bytes stored in an application-data.</summary>
			public BasicCardString AtrHistory {
				get {
					return new BasicCardString(atrHistory);
				}
				set {
					lock (this) {
						if (value != null) {
							// The card's first history bytes must equal the given bytes exactly,
							// so every mask byte is 0xff.
							atrHistory = value.Characters;
							atrHistMask = new byte[value.Length];
							for (int i = 0; i < atrHistMask.Length; i++) atrHistMask[i] = 0xff;
						}	else {
							// Clearing the history makes AcceptThisAtr accept any processor card
							// ATR; the old mask stays but is not consulted.
							atrHistory = null;
						}
					}
				}
			}

			/// <summary>Parameterize the selector with a history and a mask so that
			/// specific values are not possible.</summary>
			/// <param name="history">History bytes.</param>
			/// <param name="mask">Mask matching (only) mask matches bytes that must
			/// be checked for this acceptance.</param>
			public void SetAtrHistory(byte[] history, byte[] mask) {
				// Mask bits set to 0 ignore the matching history bits: history {0x42, 0x43} with
				// mask {0xff, 0xf0} accepts card bytes {0x42, 0x4A}, since (0x4A ^ 0x43) & 0xf0 is
				// 0.
				lock (this) {
					atrHistory = history;
					atrHistMask = mask;
				}
			}
			/// <summary>Test a provided application identifier for acceptance.</summary>
			/// <param name="appId">Card identifier to be tested.</param>
			/// <returns>Test result.</returns>
			protected override bool AcceptThisApplicationID(BasicCardString appId) {
				lock (this) {
					// Compared with Equals on the configured identifier, which is non-null
					// whenever the setter enabled the check.
					return this.appId.Equals(appId);
				}
			}

			/// <summary>Test a provided ATR for acceptance (checks ATR history bytes).</summary>
			/// <param name="atr">ATR to be tested.</param>
			/// <returns><c>false</c> if requirements not met.</returns>
			protected override bool AcceptThisAtr(BasicCard.ProcessorCards.ProcessorCardAtr atr) {
				lock (this) {
					// With no history configured the ATR is accepted without reading its bytes.
					if (atrHistory == null)
						return true;

					try {
						byte[] hist = atr.HistoricalBytes;
						if (hist == null)
							return false;
						// The card needs at least as many history bytes as the mask; extra bytes
						// beyond the mask are ignored.
						if (hist.Length < atrHistMask.Length)
							return false;
						for (int i = 0; i < atrHistMask.Length; i++) {
							// XOR marks differing bits and the mask keeps only those that matter;
							// any remaining bit rejects the card.
							byte result = (byte) ((hist[i] ^ atrHistory[i]) & atrHistMask[i]);
							if (result != 0)
								return false;
						}
						return true;
					} catch (CommsException e) {
						Logging.BasicCardLogger.Instance.LogException(GetType().Name, "AcceptThisAtr", e);
						return false;
					}
				}
			}
		}

		/// <summary>Implements BasicCard command-response pair layer.</summary>
		private class CryptAesDes : ProcessorCards.ICommandAndResponseCrypt {
			/// <summary>
			/// Protocol number set by SetProtocol; the methods of this class do not read it.
			/// </summary>
			int protocol;
			bool encrypt = true, decrypt = true;
			Crypto.Messaging.MessageCrypt mcrypt;
			/// <summary>
			/// One 8192-byte buffer serves both command packing and response decryption, so an
			/// instance handles one exchange at a time.
			/// </summary>
			byte[] cryptBuffer = new byte[8192];
			int lenCryptBuffer;
			/// <summary>
			/// isProfessional selects the CRC framing instead of the enhanced framing; isDES
			/// chooses the error status word for bad replies.
			/// </summary>
			internal bool isProfessional, isDES;
			AbstractBasicCardService service;

			/// <summary>Start creating the AFL3 command-response-pair layer
			/// with the following parameters:</summary>
			/// <param name="service">Service, because errors must be issue back.</param>
			/// <param name="keydata">Key to be used for encryption.</param>
			/// <param name="algo">Algorithm to be used.</param>
			/// <param name="RA">First challenge sent (and incremented) by card.</param>
			/// <param name="RB">Second challenge sent (and incremented) by
			/// terminal/application in command.</param>
			/// <param name="forProfessional">Force professional mode even if algorithm is enhanced?</param>
			public CryptAesDes(AbstractBasicCardService service, byte[] keydata, CryptAlgo algo, byte[] RA, byte[] RB, bool forProfessional) {
				this.service = service;
				Crypto.Messaging.BaseAlgorithm base_;
				int keylen;
				// The algorithm fixes the base cipher and required key length; unsupported codes
				// raise swUnknownAlgorithm.
				switch(algo) {
					case CryptAlgo.TripleDes:
						base_ = Crypto.Messaging.BaseAlgorithm.TripleDes;
						isProfessional = false;
						keylen = 16;
						isDES = true;
						break;
					case CryptAlgo.TripleDesEde2Crc:
						base_ = Crypto.Messaging.BaseAlgorithm.TripleDes;
						isProfessional = true;
						keylen = 16;
						isDES = true;
						break;
					case CryptAlgo.TripleDesEde3Crc:
						base_ = Crypto.Messaging.BaseAlgorithm.TripleDes;
						isProfessional = true;
						keylen = 24;
						isDES = true;
						break;
					case CryptAlgo.Des:
						base_ = Crypto.Messaging.BaseAlgorithm.Des;
						isProfessional = false;
						keylen = 8;
						isDES = true;
						break;
					case CryptAlgo.DesCrc:
						base_ = Crypto.Messaging.BaseAlgorithm.Des;
						isProfessional = true;
						keylen = 8;
						isDES = true;
						break;
					case CryptAlgo.Aes128:
						base_ = Crypto.Messaging.BaseAlgorithm.Aes;
						isProfessional = true;
						keylen = 16;
						isDES = false;
						break;
					case CryptAlgo.Aes192:
						base_ = Crypto.Messaging.BaseAlgorithm.Aes;
						isProfessional = true;
						keylen = 24;
						isDES = false;
						break;
					case CryptAlgo.Aes256:
						base_ = Crypto.Messaging.BaseAlgorithm.Aes;
						isProfessional = true;
						keylen = 32;
						isDES = false;
						break;
					default:
						throw new CardServiceException(StatusWord.swUnknownAlgorithm);
				}
				// A professional, multi-application or KDP start forces the professional framing;
				// otherwise the CRC algorithms keep it as set above.
				isProfessional = isProfessional || forProfessional;
				byte[] keydata2 = keydata;
				// Longer keys are cut to the required length and shorter ones raise swKeyTooShort.
				if(keydata2.Length > keylen) {
					byte[] nkey = new byte[keylen];
					Array.Copy(keydata2, 0, nkey, 0, keylen);
					keydata2 = nkey;
				} else if(keydata2.Length < keylen) {
					throw new CardServiceException(StatusWord.swKeyTooShort);
				}
				mcrypt = new Crypto.Messaging.MessageCrypt(base_, keydata2);
				int blocklen = mcrypt.BlockLen;
				// Each challenge needs half a block: 4 bytes for DES and 8 for AES, matching the
				// lengths IntStartEncryption requests.
				if(RA.Length < blocklen / 2 || RB.Length < blocklen / 2)
					throw new CardServiceException(StatusWord.swLcLeError);
				// IV is built from both challenges
				byte[] iv = new byte[blocklen];
				// RA is the terminal challenge and RB the card's, as IntStartEncryption passes
				// them. For an 8-byte block the IV is RA[0..1], RB[0..3], RA[2..3]: a quarter of
				// RA, half of RB, then RA's second quarter.
				Array.Copy(RA, 0, iv, 0, blocklen / 4);
				Array.Copy(RB, 0, iv, blocklen / 4, blocklen / 2);
				Array.Copy(RA, blocklen / 4, iv, blocklen / 4 * 3, blocklen / 4);
				// The IV is set once at construction; later chaining is left to MessageCrypt.
				mcrypt.SetIV(iv, 0);
			}

			/// <summary>Reset AFL command and response crypt implementation (if you
			/// restart encryption with <c>IntStartEncryption()</c> the normal way).</summary>
			public void Reset() {
				// Delegates to the service so resetting from the crypt side clears the same state
				// as CmdEndEncryption.
				service.OnResetEncryption();
			}

			/// <summary>Set the protocol of the underlying processor card connection.</summary>
			public void SetProtocol(int prot) {
				protocol = prot;
			}

			/// <summary>Command encryption method implementation.</summary>
			public ProcessorCards.CommandApdu EncryptCommand(ProcessorCards.CommandApdu cmd) {
				// With encryption off, as during part of CmdEndEncryption, commands pass through
				// unchanged.
				if(!encrypt)
					return cmd;
				// Promotion to extended length happens before packing, so the packed header
				// reflects the final LC and LE form.
				cmd = service.MakeExtended(cmd, mcrypt.BlockLen);
				if(isProfessional) PackCryptBufferProfessional(cmd);
				else PackCryptBufferEnhanced(cmd);
				try {
					// The packed buffer is encrypted in place and becomes the data of a new
					// command with the original header.
					mcrypt.Encrypt(cryptBuffer, 0, lenCryptBuffer);
					ProcessorCards.CommandApdu ncmd = new ProcessorCards.CommandApdu(cmd.CLA, cmd.INS, cmd.P1, cmd.P2);
					ncmd.DoNotLog = cmd.DoNotLog;
					// The new command is extended when the original was, or when extended length
					// is allowed and the ciphertext exceeds 255 bytes.
					if(cmd.UseExtendedLC || cmd.UseExtendedLE || (service.AllowExtendedLength && lenCryptBuffer > 255))
						ncmd.UseExtendedLength = true;
					ncmd.Append(cryptBuffer, 0, lenCryptBuffer);
					int le = cmd.LE;
					// Replies of both framings carry a trailer block (the enhanced one with DES
					// only: status word and six zeros), so a disabled LE becomes one block
					// length; under T=0 the reply is fetched only up to LE.
					if(cmd.IsLEDisabled) {
						le = mcrypt.BlockLen;
						ncmd.LE = le;
					} else {
						// A nonzero LE grows by one block, so DES with LE 10 sends LE 18; LE 0
						// stays 0.
						if(le != 0) // 0 means use-64kByte-or-whatever
							le += mcrypt.BlockLen; // one extra block is required
						ncmd.LE = le;
					}
					return ncmd;
				} catch(Exception e) {
					CardServiceException e2 = new CardServiceException(StatusWord.swInternalError, e);
					throw e2;
				}
			}

			/// <summary>Response decryption method.</summary>
			public ProcessorCards.ResponseApdu DecryptResponse(ProcessorCards.ResponseApdu rsp) {
				if(!decrypt)
					return rsp;
				// Only successful status words are decrypted; error replies pass through
				// unchanged.
				if(BasicCardResponse.IsSW1SW2Ok(rsp.SW1SW2)) {
					byte[] data = rsp.Data;
					// The reply data is copied into the shared buffer, which must be able to hold
					// it.
					Array.Copy(data, 0, cryptBuffer, 0, data.Length);
					lenCryptBuffer = data.Length;
					try {
						ProcessorCards.ResponseApdu result;
						// if card service does not change the data, do not decrypt the
						// data, we always return the original status word
						if(lenCryptBuffer == 0)
							return rsp;
						// Decrypts in place, then the framing-specific unpack checks the trailer
						// and builds the plaintext reply.
						mcrypt.Decrypt(cryptBuffer, 0, lenCryptBuffer);
						if(isProfessional) result = UnpackCryptBufferProfessional();
						else result = UnpackCryptBufferEnhanced();
						result.DoNotLog = rsp.DoNotLog;
						return result;
					} catch(CommsException e) {
						throw e;
					} catch(Exception e) {
						// Other failures are wrapped in swBadDesResponse for DES variants or
						// swBadAesResponse for AES.
						StatusWord sw;
						if(isDES) sw = StatusWord.swBadDesResponse;
						else sw = StatusWord.swBadAesResponse;
						CardServiceException e2 = new CardServiceException(sw, e);
						throw e2;
					}
				} else {
					return rsp;
				}
			}

			/// <summary>
			/// Enhanced framing packs CLA, INS, P1, P2 and a one-byte LC, the data, then the LE
			/// byte and two zero bytes; 3 data bytes give 5 + 3 + 3 = 11 bytes.
			/// </summary>
			private void PackCryptBufferEnhanced(ProcessorCards.CommandApdu cmd) {
				// Only the low byte of LC is used, so this framing assumes short commands.
				lenCryptBuffer = 5 + (cmd.LC & 0xff);
				cryptBuffer[0] = cmd.CLA;
				cryptBuffer[1] = cmd.INS;
				cryptBuffer[2] = cmd.P1;
				cryptBuffer[3] = cmd.P2;
				cryptBuffer[4] = cmd.LC;
				cmd.CopyIData(cryptBuffer, 5);
				// A disabled LE is packed as 0.
				int le = cmd.IsLEDisabled ? 0 : cmd.LE;
				cryptBuffer[lenCryptBuffer++] = (byte) le;
				cryptBuffer[lenCryptBuffer++] = 0x00;
				cryptBuffer[lenCryptBuffer++] = 0x00;
			}

			/// <summary>
			/// Professional framing keeps only the data in the buffer and appends a trailer block;
			/// a CRC32 over the full command header and trailer fields protects it.
			/// </summary>
			private void PackCryptBufferProfessional(ProcessorCards.CommandApdu cmd) {
				// The CRC covers CLA, INS, P1, P2, the encoded LC field, the data, the LE-present
				// flag and the encoded LE field, in that order.
				Crc32 cm = new Crc32();
				cm.Update(cmd.CLA);
				cm.Update(cmd.INS);
				cm.Update(cmd.P1);
				cm.Update(cmd.P2);
				cm.Update(cmd.LcField);
				cmd.CopyIData(cryptBuffer, 0);
				lenCryptBuffer = cmd.ExtendedLC;
				cm.Update(cryptBuffer, 0, lenCryptBuffer);

				// The flag byte tells the card whether an LE was present at all; 0x01 for present,
				// 0x00 for disabled.
				bool isle = ! cmd.IsLEDisabled;
				byte isle_b = isle ? (byte) 0x01 : (byte) 0x00;
				cm.Update(isle_b);

				// The LE field is 1 or 2 bytes, from MakeLeField.
				byte[] lefield = AbstractBasicCardService.MakeLeField(cmd);
				cm.Update(lefield);
				// to crypt buffer:
				cryptBuffer[lenCryptBuffer++] = isle_b;
				foreach(byte n in lefield)
					cryptBuffer[lenCryptBuffer++] = n;

				// Fill pads the trailer to one block: flag, LE field, zeros and 4 CRC bytes. With
				// a 1-byte LE, DES gets 8 - 1 - 1 - 4 = 2 zeros and AES 10.
				int fillbytes = mcrypt.BlockLen - 1 - lefield.Length - 4;

				for(int i = 0; i < fillbytes; i++)
					cryptBuffer[lenCryptBuffer++] = 0;

				// The CRC is appended big-endian as the last four bytes of the buffer.
				int res = cm.CRC;

				cryptBuffer[lenCryptBuffer++] = (byte) ((res >> 24) & 0xff);
				cryptBuffer[lenCryptBuffer++] = (byte) ((res >> 16) & 0xff);
				cryptBuffer[lenCryptBuffer++] = (byte) ((res >> 8) & 0xff);
				cryptBuffer[lenCryptBuffer++] = (byte) ((res >> 0) & 0xff);
			}
			
			/// <summary>
			/// A decrypted enhanced reply must be at least 8 bytes and end in six zero bytes,
			/// otherwise swBadDesResponse.
			/// </summary>
			private ProcessorCards.ResponseApdu UnpackCryptBufferEnhanced() {
				if(lenCryptBuffer < 8 || cryptBuffer[lenCryptBuffer - 1] != 0 || cryptBuffer[lenCryptBuffer - 2] != 0 ||
				   cryptBuffer[lenCryptBuffer - 3] != 0 || cryptBuffer[lenCryptBuffer - 4] != 0 ||
				   cryptBuffer[lenCryptBuffer - 5] != 0 || cryptBuffer[lenCryptBuffer - 6] != 0) {
					throw new CardServiceException(StatusWord.swBadDesResponse);
				}
				// The reply is the buffer without the six trailing zeros; 10 decrypted bytes yield
				// a 4-byte response.
				ProcessorCards.ResponseApdu result = new ProcessorCards.ResponseApdu(cryptBuffer, lenCryptBuffer - 6);
				return result;
			}

			private ProcessorCards.ResponseApdu UnpackCryptBufferProfessional() {
				// Trailer fill is 2 bytes for an 8-byte block and 10 otherwise, matching the
				// command framing.
				int fill = mcrypt.BlockLen == 8 ? 2 : 10;

				// cmp1 marks the end of the reply bytes and cmp2 the start of the 4-byte CRC; with
				// DES and 14 bytes, cmp1 is 8 and cmp2 is 10.
				int cmp1 = lenCryptBuffer - fill - 4;
				int cmp2 = lenCryptBuffer - 4;

				StatusWord sw;
				// The service's current algorithm picks the error status: AES codes report
				// swBadAesResponse, all others swBadDesResponse.
				switch(service.algo) {
					case CryptAlgo.Aes128:
					case CryptAlgo.Aes192:
					case CryptAlgo.Aes256:
						sw = StatusWord.swBadAesResponse;
						break;
					default:
						sw = StatusWord.swBadDesResponse;
						break;
				}
				
				// A buffer too short for fill and CRC is rejected before any CRC work.
				if(cmp1 < 0)
					throw new CardServiceException(sw);

				// The CRC is computed over the reply bytes before the fill and compared with the
				// big-endian value at the end.
				int check2 = Crc32.Calculate(cryptBuffer, 0, cmp1);

				int check1 = ((cryptBuffer[cmp2] & 0xff) << 24
					| (cryptBuffer[cmp2 + 1] & 0xff) << 16
					| (cryptBuffer[cmp2 + 2] & 0xff) << 8
					| (cryptBuffer[cmp2 + 3] & 0xff));
				
				if(check1 != check2)
					throw new CardServiceException(sw);

				// The fill bytes must all be zero; any other value is rejected.
				for(int i = cmp1; i < (cmp1 + fill); i++) {
					if(cryptBuffer[i] != 0x00)
						throw new CardServiceException(sw);
				}

				// The reply handed on is the bytes before the fill; the fill and CRC are dropped.
				ProcessorCards.ResponseApdu result = new ProcessorCards.ResponseApdu(cryptBuffer, cmp1);
				return result;
			}

			/// <summary>Set crypto options  to secure personalization.</summary>
			/// <param name="encryptCommand">Encrypt commands.</param>
			/// <param name="decryptResponse">Decrypt responses.</param>
			public void SetCryptOptions(bool encryptCommand, bool decryptResponse) {
				// CmdEndEncryption uses this to keep encrypting the end command while reading its
				// reply in plain form.
				encrypt = encryptCommand;
				decrypt = decryptResponse;
			}
		}

		/// <summary>Represents an implementation of AfL EAX Encryption mode.</summary>
		private class CryptEax : ProcessorCards.ICommandAndResponseCrypt {
			int protocol;
			bool encrypt = true, decrypt = true;
			/// <summary>
			/// EAX state; each computed tag is given back as the next nonce, so every command and
			/// reply depends on the previous exchange.
			/// </summary>
			Crypto.Messaging.Eax eax;
			byte[] cryptBuffer = new byte[8192];
			AbstractBasicCardService service;

			/// <summary>Start creating the AFL3 command-response-pair layer
			/// with the following parameters:</summary>
			public CryptEax(AbstractBasicCardService service, byte[] keydata, CryptAlgo algo, byte[] RA, byte[] RB) {
				this.service = service;
				Crypto.Messaging.BaseAlgorithm base__;
				int keylen;
				// Only the three EAX AES codes are accepted; each fixes a key length of 16, 24 or
				// 32 bytes.
				switch(algo) {
					case CryptAlgo.EaxAes128: // the range of key lengths is specified by CryptAlgo
						base__ = Crypto.Messaging.BaseAlgorithm.Aes;
						keylen = 16;
						break;
					case CryptAlgo.EaxAes192:
						base__ = Crypto.Messaging.BaseAlgorithm.Aes;
						keylen = 24;
						break;
					case CryptAlgo.EaxAes256:
						base__ = Crypto.Messaging.BaseAlgorithm.Aes;
						keylen = 32;
						break;
					default:
						throw new CardServiceException(StatusWord.swUnknownAlgorithm);
				}
				// Both challenges need 8 bytes because the nonce takes 8 from RA and 8 from RB.
				if(RA.Length < 8 || RB.Length < 8)
					throw new CardServiceException(StatusWord.swLcLeError);
				// Longer keys are cut to the required length and shorter ones raise swKeyTooShort.
				byte[] keydata2 = keydata;
				if(keydata2.Length > keylen) {
					byte[] nkey = new byte[keylen];
					Array.Copy(keydata, 0, nkey, 0, keylen);
					keydata2 = nkey;
				} else if(keydata2.Length < keylen) {
					throw new CardServiceException(StatusWord.swKeyTooShort);
				}
				eax = new Crypto.Messaging.Eax(base__, keydata2);
				// The first nonce is RA[0..3], RB[0..7], RA[4..7], 16 bytes in all.
				byte[] nonce = new byte[16];
				Array.Copy(RA, 0, nonce, 0, 4);
				Array.Copy(RB, 0, nonce, 4, 8);
				Array.Copy(RA, 4, nonce, 12, 4);
				eax.ProvideNonce(nonce);	// provide nonce
			}

			/// <summary>Reset AFL command and response crypt implementation (if you
			/// restart encryption with <c>IntStartEncryption()</c> the normal way).</summary>
			public void Reset() {
				service.OnResetEncryption();
			}

			/// <summary>Set the protocol of the underlying processor card connection.</summary>
			public void SetProtocol(int prot) {
				protocol = prot;
			}

			/// <summary>Command encryption method implementation.</summary>
			public ProcessorCards.CommandApdu EncryptCommand(ProcessorCards.CommandApdu cmd) {
				if(!encrypt) return cmd;
				// Commands near the short-length limit are promoted first, using the 16-byte tag
				// as the block size.
				cmd = service.MakeExtended(cmd, 16);
				// The clone carries the adjusted LE and the tag placeholder used for header
				// encoding; the original keeps the plain data.
				ProcessorCards.CommandApdu len_cmd = (ProcessorCards.CommandApdu) cmd.Clone();
				ProcessorCards.CommandApdu result = null;
				// A disabled LE becomes 16 so the card can return its tag.
				if(len_cmd.IsLEDisabled) {
					len_cmd.LE = 0x10; // 0LE => 16LE
				} else {
					// LE 0 stays 0 and any other LE grows by 16, so LE 20 becomes 36.
					if(len_cmd.LE == 0) {
						// if LE is required, and we must add the mac, but the lenght counter always
						// sees a 0 as 256, we therefore overflow and say "length is 0 byte"
						len_cmd.LE = 0x00;
					} else {
						len_cmd.LE = cmd.LE + 0x10; // 16
					}
				}
				try {
					// cryptLen is the plain data length, taken before the placeholder is appended.
					int cryptLen = cmd.ExtendedLC;
					// Authenticated header: CLA, INS, P1, P2, then the LC field counting the tag,
					// then at most two LE bytes.
					eax.ProvideHeader(len_cmd.CLA);
					eax.ProvideHeader(len_cmd.INS);
					eax.ProvideHeader(len_cmd.P1);
					eax.ProvideHeader(len_cmd.P2);
					// Appending 16 zero bytes makes the LC field include the tag length sent
					// later.
					len_cmd.Append(new byte[0x10]);	// tag append
					byte[] lc = len_cmd.LcField; // with extend bit
					eax.ProvideHeader(lc);
					// Extended LE fields longer than two bytes are cut to their last two bytes
					// before use.
					byte[] le = len_cmd.LeField;
					if(le.Length > 2) {
						byte[] le2 = new byte[2];
						Array.Copy(le, le.Length - 2, le2, 0, 2);
						le = le2;
					}
					eax.ProvideHeader(le);
					// The data is encrypted in place in the shared buffer.
					cmd.CopyIData(cryptBuffer, 0);
					eax.ComputeCiphertext(cryptBuffer, 0, cryptLen);
					byte[] tag = eax.ComputeTag();
					// The tag becomes the nonce for the next operation, which is the reply to this
					// command.
					eax.ProvideNonce(tag);
					// Under protocol T=0 the tag's last bytes are replaced by the LE bytes after
					// it was given as the next nonce.
					if(protocol == 0) {
						int z = 15;
						for(int j = le.Length - 1; j >= 0; j--) {
							tag[z--] = le[j];
						}
					}
					// The result keeps the original header and carries the ciphertext followed by
					// the tag.
					result = new ProcessorCards.CommandApdu(cmd.CLA, cmd.INS, cmd.P1, cmd.P2);
					result.UseExtendedLength = len_cmd.UseExtendedLC || len_cmd.UseExtendedLE;
					result.Append(cryptBuffer, 0, cryptLen);
					result.Append(tag);
					// LE comes from the adjusted clone, so the card has room for its tag.
					result.LE = len_cmd.LE; // take LE/MAC from extended command
					result.DoNotLog = cmd.DoNotLog;
				} catch(Exception e) {
					CardServiceException e2 = new CardServiceException(StatusWord.swInternalError, e);
					throw e2;
				}
				return result;
			}

			/// <summary>Response decryption method.</summary>
			public ProcessorCards.ResponseApdu DecryptResponse(ProcessorCards.ResponseApdu rsp) {
				if(!decrypt)
					return rsp;
				// Only successful replies are verified; error status words pass through unchanged.
				if(BasicCardResponse.IsSW1SW2Ok(rsp.SW1SW2)) {
					byte[] data = rsp.Data;
					Array.Copy(data, 0, cryptBuffer, 0, data.Length);
					int lenCryptBuffer = data.Length;
					// Replies shorter than 16 bytes cannot hold a tag and raise
					// swResponseTooShort.
					if(lenCryptBuffer < 16) {
						// mac must be there
						throw new CardServiceException(StatusWord.swResponseTooShort);
					}
					try {
						ProcessorCards.ResponseApdu result;
						byte s1 = (byte) rsp.SW1;
						byte s2 = (byte) rsp.SW2;
						// The status word bytes form the authenticated header of the reply.
						eax.ProvideHeader(s1);
						eax.ProvideHeader(s2);
						// The last 16 bytes are the tag, and only the bytes before it are
						// decrypted.
						lenCryptBuffer -= 16; // mac.Length = 16
						eax.ComputePlaintext(cryptBuffer, 0, lenCryptBuffer);
						byte[] macver = eax.ComputeTag();
						// The computed tag must match the trailing 16 bytes, otherwise
						// swBadAesResponse.
						if(!Crypto.Messaging.Eax.CompareTag(macver, cryptBuffer, lenCryptBuffer, 16))
							throw new CardServiceException(StatusWord.swBadAesResponse);
						// The reply's tag becomes the nonce for the next command.
						eax.ProvideNonce(macver);
						// The status word is appended after the plaintext, so 20 data bytes yield
						// 4 plaintext bytes plus SW1 and SW2.
						cryptBuffer[lenCryptBuffer++] = s1;
						cryptBuffer[lenCryptBuffer++] = s2;
						result = new ProcessorCards.ResponseApdu(cryptBuffer, lenCryptBuffer);
						result.DoNotLog = rsp.DoNotLog;
						return result;
					} catch(CommsException e) {
						throw e;
					} catch(Exception e) {
						CardServiceException e2 = new CardServiceException(StatusWord.swInternalError, e);
						throw e2;
					}
				} else {
					return rsp;
				}
			}

			/// <summary>Set crypto options to secure personalization.</summary>
			public void SetCryptOptions(bool encryptCommand, bool decryptResponse) {
				encrypt = encryptCommand;
				decrypt = decryptResponse;
			}
		}

		/// <summary>Represents an implementation of a OMAC stream cipher mode for commands
		/// and responses.</summary>
		private class CryptOmac : ProcessorCards.ICommandAndResponseCrypt {
			int protocol;
			/// <summary>
			/// OMAC authenticates but does not encrypt; data travels in plain form with a 16-byte
			/// MAC attached.
			/// </summary>
			Crypto.Messaging.OmacFactory.Omac1 omac;
			bool encrypt = true, decrypt = true;
			byte[] cryptBuffer = new byte[8192];
			AbstractBasicCardService service;

			/// <summary>Start creating the AFL3 command-response-pair layer
			/// with the following parameters:</summary>
			public CryptOmac(AbstractBasicCardService service, byte[] keydata, CryptAlgo algo) {
				// The service reference is used by Reset and for extended-length promotion.
				this.service = service;
				// calculate key length and choose constants
				Crypto.Messaging.BaseAlgorithm base_;
				int keylen;
				// Only the three OMAC AES codes are accepted, fixing key lengths of 16, 24 or 32
				// bytes.
				switch (algo) {
					case CryptAlgo.OmacAes128:
						base_ = Crypto.Messaging.BaseAlgorithm.Aes;
						keylen = 0x10;
						break;
					case CryptAlgo.OmacAes192:
						base_ = Crypto.Messaging.BaseAlgorithm.Aes;
						keylen = 0x18;
						break;
					case CryptAlgo.OmacAes256:
						base_ = Crypto.Messaging.BaseAlgorithm.Aes;
						keylen = 0x20;
						break;
					default:
						throw new CardServiceException(StatusWord.swUnknownAlgorithm);
				}
				// Longer keys are cut to the required length and shorter ones raise swKeyTooShort.
				byte[] keydata2 = keydata;
				if (keydata2.Length > keylen) {
					byte[] nkey = new byte[keylen];
					Array.Copy(keydata, 0, nkey, 0, keylen);
					keydata2 = nkey;
				} else if (keydata2.Length < keylen) {
					throw new CardServiceException(StatusWord.swKeyTooShort);
				}
				// create OMAC instance;
				Crypto.Messaging.OmacFactory fact = new Crypto.Messaging.OmacFactory(base_, keydata2);
				// One OMAC1 instance is restarted for every command and reply.
				omac = fact.CreateOmac1();
			}

			/// <summary>Reset AFL command and response crypt implementation (if you
			/// restart encryption with <c>IntStartEncryption()</c> the normal way).</summary>
			public void Reset() {
				service.OnResetEncryption();
			}

			/// <summary>Set the protocol of the underlying processor card connection.</summary>
			public void SetProtocol(int prot) {
				protocol = prot;
			}

			/// <summary>Command encryption method implementation.</summary>
			public ProcessorCards.CommandApdu EncryptCommand(ProcessorCards.CommandApdu cmd) {
				if(!encrypt) return cmd;
				// Promotion to extended length uses the 16-byte MAC as the block size.
				cmd = service.MakeExtended(cmd, 16);
				// The clone becomes the outgoing command: same data, LE adjusted for the MAC, MAC
				// appended.
				ProcessorCards.CommandApdu len_cmd = (ProcessorCards.CommandApdu) cmd.Clone();
				// A disabled LE becomes 16, LE 0 stays 0 and others grow by 16.
				if(cmd.IsLEDisabled) {
					len_cmd.LE = 0x10; // 0LE => 16LE
				} else {
					if(cmd.LE == 0) {
						// if LE is required, and we must add the mac, but the lenght counter always
						// sees a 0 as 256, we therefore overflow and say "length is 0 byte"
						len_cmd.LE = 0x00;
					} else {
						len_cmd.LE = cmd.LE + 0x10; // 16
					}
				}
				try {
					// A second clone with 16 placeholder bytes yields the LC and LE fields as they
					// will be once the MAC is appended.
					ProcessorCards.CommandApdu tmp_len_cmd = (ProcessorCards.CommandApdu) len_cmd.Clone();
					tmp_len_cmd.Append(new byte[16]);
					byte[] lc = tmp_len_cmd.LcField; // with extend bit
					// LE fields longer than two bytes are cut to their last two bytes.
					byte[] le = tmp_len_cmd.LeField;
					if(le.Length > 2) {
						byte[] le2 = new byte[2];
						Array.Copy(le, le.Length - 2, le2, 0, 2);
						le = le2;
					}
					// The MAC covers CLA, INS, P1, P2, the LC field, the plain data and the LE
					// bytes, in that order.
					omac.Start();
					omac.Append(len_cmd.CLA);
					omac.Append(len_cmd.INS);
					omac.Append(len_cmd.P1);
					omac.Append(len_cmd.P2);
					omac.Append(lc);
					cmd.CopyIData(cryptBuffer, 0);
					omac.Append(cryptBuffer, 0, cmd.ExtendedLC);
					omac.Append(le);
					byte[] mac = omac.End();
					// Under protocol T=0 the MAC's last bytes are replaced by the LE bytes.
					if(protocol == 0) {
						int z = 15;
						for(int j = le.Length - 1; j >= 0; j--) {
							mac[z--] = le[j];
						}
					}
					// The MAC is appended after the plain data to the LE-adjusted clone, which is
					// returned.
					len_cmd.Append(mac);
				} catch(Exception e) {
					CardServiceException e2 = new CardServiceException(StatusWord.swInternalError, e);
					throw e2;
				}
				return len_cmd;
			}

			/// <summary>Response decryption method.</summary>
			public ProcessorCards.ResponseApdu DecryptResponse(ProcessorCards.ResponseApdu rsp) {
				if(!decrypt)
					return rsp;
				// Only successful replies are checked; error status words pass through unchanged.
				if(BasicCardResponse.IsSW1SW2Ok(rsp.SW1SW2)) {
					byte[] data = rsp.Data;
					int lenCryptBuffer = data.Length;
					// Replies shorter than 16 bytes cannot hold a MAC and raise
					// swResponseTooShort.
					if(lenCryptBuffer < 16) {
						// mac must be there
						throw new CardServiceException(StatusWord.swResponseTooShort);
					}
					try {
						ProcessorCards.ResponseApdu result;
						// The last 16 bytes are the MAC; the bytes before them are the plain reply
						// data.
						lenCryptBuffer -= 16; // mac.Length = 16
						byte s1 = (byte) rsp.SW1;
						byte s2 = (byte) rsp.SW2;
						// The reply MAC covers the data followed by SW1 and SW2.
						omac.Start();
						omac.Append(data, 0, lenCryptBuffer);
						omac.Append(s1);
						omac.Append(s2);
						byte[] mac = omac.End();
						// A MAC mismatch raises swBadAesResponse; unlike EAX, no nonce is updated
						// here.
						if(!Crypto.Messaging.OmacFactory.CompareOmac(mac, data, lenCryptBuffer, 16))
							throw new CardServiceException(StatusWord.swBadAesResponse);
						// unpack crypt buffer by application
						Array.Copy(data, 0, cryptBuffer, 0, lenCryptBuffer);
						// reappend SW1 SW2
						cryptBuffer[lenCryptBuffer++] = s1;
						// The status word is appended after the copied data to build the returned
						// reply.
						cryptBuffer[lenCryptBuffer++] = s2;
						result = new ProcessorCards.ResponseApdu(cryptBuffer, lenCryptBuffer);
						result.DoNotLog = rsp.DoNotLog;
						return result;
					} catch(CommsException e) {
						throw e;
					} catch(Exception e) {
						CardServiceException e2 = new CardServiceException(StatusWord.swInternalError, e);
						throw e2;
					}
				} else {
					return rsp;
				}
			}

			/// <summary>Set crypto options for secure personalization.</summary>
			/// <param name="encryptCommand">Encrypt commands.</param>
			/// <param name="decryptResponse">Decrypt responses.</param>
			public void SetCryptOptions(bool encryptCommand, bool decryptResponse) {
				encrypt = encryptCommand;
				decrypt = decryptResponse;
			}
		}
	}
}
#pragma warning restore 1591
