/*
 * Implements the terminal side of a BasicCard. Each Cmd method builds a command with class byte
 * 0xC0 and its own INS code, sends it through DoCommandAndResponse on the processor connection,
 * checks the status word and decodes the reply. Init must run before any command: it requires an
 * IProcessorCardConnection and selects the application file that the selector stored, if there is
 * one. IntStartEncryption exchanges random numbers with the card and installs one of three filters
 * (CryptAesDes, CryptEax, CryptOmac) as the connection's CommandAndResponseCrypt; CmdEndEncryption
 * or a reset removes that filter again. Keys are kept in a private BCKeyStore under a number or an
 * upper-cased component name. The nested selectors judge a card in a reader by its ATR and its
 * application list, which they read through a temporary service.
 */
using System;
using System.Threading;

namespace BasicCard.BasicCards
{
    using BasicCard.Crypto.Messaging;
    
    /// <summary>
    /// Holds the connection, the key store, the active algorithm and key, and the crypt filter that
    /// all the command methods below share; subclasses reach the commands through the protected
    /// internal virtual members.
    /// </summary>
    [CLSCompliantAttribute(true)]
    public class AbstractBasicCardService : BasicCard.GenericCards.AbstractCardService
    {
        /// <summary>
        /// Binds a BasicCardSelector to this instance, so that a selector which picks an
        /// application file writes it into this service's applicationFile for Init to select later.
        /// </summary>
        public AbstractBasicCardService() : base()
        {
            SetCardSelector(new BasicCardSelector(this));
        }
        /// <summary>
        /// Accepts any selector; the two ApplicationID constructors below chain to the default
        /// constructor instead, because they cast the selector to BasicCardSelector.
        /// </summary>
        public AbstractBasicCardService(BasicCard.Framework.ICardSelector selector)
            : base()
        {
            SetCardSelector(selector);
        }
        /// <summary>
        /// Setting ApplicationID also switches on CheckApplicationID, so WantThisCard walks the
        /// card's application list looking for this ID.
        /// </summary>
        public AbstractBasicCardService(BasicCardString applicationID)
            : this()
        {
            ((BasicCardSelector) selector).ApplicationID = applicationID;
        }
        /// <summary>
        /// The text is encoded as US-ASCII, so it compares byte for byte with the IDs that
        /// CmdGetApplicationID reads back from the card.
        /// </summary>
        public AbstractBasicCardService(String applicationID)
            : this()
        {
            ((BasicCardSelector) selector).ApplicationID = new BasicCardString(applicationID, "us-ascii");
        }
        // Connection to a Basic Card service
        override public void Init(BasicCard.Terminals.ICardConnection conn)
        {
            // The base initialisation runs first, so a non-processor connection is rejected only
            // after the base class has already taken the connection.
            base.Init(conn);

            System.Type interfaceType = typeof(BasicCard.Terminals.IProcessorCardConnection);
            // Only a processor card connection offers the APDU exchange, the reset and the crypt
            // hook that the rest of this class uses through pconn.
            if (interfaceType.IsInstanceOfType(conn)) {
                pconn = (BasicCard.Terminals.IProcessorCardConnection) conn;
            }
            else {
                throw new CommsException(StatusWord.swInvalidConnection);
            }
            // An application file chosen by the selector is selected
            // as soon as the connection is established.
            if (applicationFile != null) {
                // Selecting an application changes the card state for every user of the
                // connection, so a stored file name requires an exclusive connection; the selector
                // sets CanShare to false when it stores the name.
                if (!IsExclusive) {
                    throw new CommsException(StatusWord.swInvalidConnection);
                }
                // Runs inside Init, so a card that refuses the selection makes the whole Init call
                // fail with the card's status.
                CmdSelectApplication(applicationFile);
            }
        }
        // Reset the card and return the ATR.
        virtual internal protected BasicCard.ProcessorCards.ProcessorCardAtr ResetCard() {
            // The reset can end an active encrypted session on the card; the filter's Reset method
            // calls OnResetEncryption to clear this service's matching state.
            pconn.Reset();
            return (BasicCard.ProcessorCards.ProcessorCardAtr) pconn.Atr;
        }
        // Send the command and return the response
        virtual internal protected BasicCardResponse DoCommandAndResponse(BasicCardCommand cmd) {
            // Every Cmd method sends its APDU through this one call. Encryption is set up only by
            // installing a filter on pconn.CommandAndResponseCrypt, so this method is the same
            // whether or not a session is active.
            return new BasicCardResponse(pconn.DoCommandAndResponse(cmd));
        }

        //
        // PLATFORM COMMANDS
        //
        // Retrieve the state of the Basic Card.
        // Remember CLA = C0, INS = 0
        virtual internal protected byte[] CmdGetState() {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsGetState);
            // An Le of 0 lets the card return any length up to the short-APDU maximum, since the
            // state data has no fixed size.
            cmd.LE = 0;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            // A good status word with no data bytes is reported as swResponseTooShort rather than
            // as an empty array.
            if (rsp.Length < 1) {
                throw new BasicCard.GenericCards.CardServiceException(StatusWord.swResponseTooShort);
            }

            return rsp.Data;
        }

        // Request the EEPROM size.
        // Remember CLA = C0, INS = 2
        //
        // Returns the free and total memory size on the Basic Card.
        // The first element in the returned memory is the free memory,
        // the second is the total card memory size. 
        // Values are in bytes.
        virtual internal protected int[] CmdEepromSize() {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEepromSize);
            // Four bytes are expected: two 16-bit values, free memory first and then total size.
            cmd.LE = 4;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            // A reply shorter than four bytes is turned into an error before FetchBasicInteger
            // reads past its end.
            if (rsp.Length < 4) {
                throw new BasicCard.GenericCards.CardServiceException(StatusWord.swResponseTooShort);
            }
            int[] memoryData = new int[2];
            // Masking keeps the low 16 bits, so each size lies in 0..65535; a raw value of 0xFFFE
            // that reads back as -2 becomes 65534.
            memoryData[0] = rsp.FetchBasicInteger() & 0xffff;
            memoryData[1] = rsp.FetchBasicInteger() & 0xffff;

            return memoryData;
        }

        // Clear a section of EEPROM memory on the Basic Card.
        // Remember CLA = C0, INS = 4
        virtual internal protected void CmdClearEeprom(int startAddress, int length) {
            // The address and the length must both fit in 16 bits: 0xFFFF passes, while 0x10000 or
            // any negative int sets high bits and is rejected with swOutsideEeprom before anything
            // is sent.
            if ((0 != (startAddress & 0xFFFF0000)) || 
                (0 != (length & 0xFFFF0000))) {
                throw new BasicCard.GenericCards.CardServiceException(StatusWord.swOutsideEeprom);
            }
            
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsClearEeprom);
            // After the range check the cast loses no bits; addresses from 0x8000 upwards simply
            // become negative shorts with the same bit pattern.
            cmd.P1P2 = (short) startAddress;
            // The length goes into the command body as a 16-bit integer, not into Lc, because P1P2
            // is already used for the address.
            cmd.AppendBasicInteger((short) length);
            // No response data is expected, so the Le byte is left out of the command.
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
                
        // Write an area of EEPROM on the Basic Card.
        // Remember CLA = C0, INS = 6
        virtual internal protected void CmdWriteEeprom(int startAddress, byte[] data) {
            // Here the limit applies to data.Length, so a data array of up to 0xFFFF bytes passes
            // the check.
            if ((0 != (startAddress & 0xFFFF0000)) || 
                (0 != (data.Length & 0xFFFF0000))) {
                throw new BasicCard.GenericCards.CardServiceException(StatusWord.swOutsideEeprom);
            }
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsWriteEeprom);
            cmd.P1P2 = (short) startAddress;
            // The bytes to write are appended as a BasicCard string, which forms the whole command
            // body.
            cmd.AppendBasicString(data);
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
                
        // Read an area of EEPROM on the Basic Card.
        // Remember CLA = C0, INS = 8
        virtual internal protected byte[] CmdReadEeprom(int startAddress, int length) {
            // The length must fit in one byte because it is sent as Le: 255 passes, 256 sets bit 8
            // and is rejected.
            if ((0 != (startAddress & 0xFFFF0000)) || 
                (0 != (length & 0xFFFFFF00))) {
                throw new BasicCard.GenericCards.CardServiceException(StatusWord.swOutsideEeprom);
            }
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsReadEeprom);
            cmd.P1P2 = (short) startAddress;
            // A length of 0 gives an Le of 0, which leaves the amount returned to the card.
            cmd.LE = (byte) length;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            // Whatever number of bytes the card returned is passed on without checking it against
            // the requested length.
            return rsp.Data;
        }
                
        // Obtain the CRC of an EEPROM area on the Basic Card.
        // Remember CLA = C0, INS = A
        virtual internal protected int CmdEepromCrc(int startAddress, int length) {
            // Same 16-bit limits as CmdClearEeprom for both the address and the length of the area
            // to check.
            if ((0 != (startAddress & 0xFFFF0000)) || 
                (0 != (length & 0xFFFF0000))) {
                throw new BasicCard.GenericCards.CardServiceException(StatusWord.swOutsideEeprom);
            }
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEepromCrc);
            cmd.P1P2 = (short) startAddress;
            cmd.AppendBasicInteger((short) length);
            cmd.SetDefaultLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            // The CRC is returned as an unsigned 16-bit value in 0..65535.
            return rsp.FetchBasicInteger() & 0xffff;
        }
                
        // Modify the state of the card.
        // Remember CLA = C0, INS = C
        virtual internal protected void CmdSetState(byte state) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsSetState);
            // The new state travels in P1 alone; P2 and the body stay empty.
            cmd.P1 = state;
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
                
        // Get current Card Applications from the card.
        // Remember CLA = C0, INS = E
        //
        // This method retrieves application IDs and application file names from 
        // the list of applications on the Basic Card.
        virtual internal protected BasicCardString CmdGetApplicationID(
            int index,
            int type
            ) {
            // P1 carries the list index and P2 the kind of entry; WantThisCard uses kind 0 for the
            // application ID, kind 1 for the file name and kind 2 for the card ID.
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsGetApplicationID, (byte) index, (byte) type);
            cmd.LE = 0;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            return rsp.FetchBasicString();
        }

        // Get the main Card Application ID from the card.
        // Remember CLA = C0, INS = E
        virtual internal protected BasicCardString CmdGetApplicationID() {
            // Index 0 with kind 0 reads the first application ID in the card's list.
            return CmdGetApplicationID(0, 0);
        }
        
        // Set up authentication codes and start an encrypted channel between
        // the card and the terminal.
        // Remember CLA = C0, INS = 10
        private void IntStartEncryption(
            CryptAlgo algorithm,
            int key,
            int lenR,
            bool forProCard,
            bool forMultApp
            )
        {
            // The algorithm code must fit into one byte of the command, so any code above 255 is
            // rejected before a key is even looked up.
            if (255 < (int) algorithm) {
                throw new BasicCard.GenericCards.CardServiceException(StatusWord.swUnknownAlgorithm);
            }

            // In multi-application sessions the number passed here is the key component's CID, so
            // the key must already be stored under that CID.
            byte[] encryptionKey = keys.GetKey(key);
            if (encryptionKey == null) {
                throw new BasicCard.GenericCards.CardServiceException(StatusWord.swKeyNotFound);
            }
            // The terminal random RA; its length decides whether the filters below can build their
            // IV or nonce, and a length of 0 leaves RA empty.
            byte[] cardRandom = new byte[lenR];
            random.GetBytes(cardRandom);
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsStartEncryption);
            // Multi-application cards take a 16-bit key ID in P1P2 and receive the algorithm as
            // the first body byte; older cards take the algorithm in P1 and the key number in P2.
            if (forMultApp) {
                // P1 and P2 specify the Key ID
                cmd.P1P2 = (short) key;
                cmd.AppendBasicByte((byte) algorithm);
            }
            else {
                cmd.P1 = (byte) algorithm;
                cmd.P2 = (byte) key;
            }
            cmd.AppendBasicString(cardRandom);
            // Professional and multi-application replies vary in length, so Le is 0; the plain
            // form expects exactly as many random bytes back as were sent.
            if (forProCard | forMultApp) {
                cmd.LE = 0;
            }
            else {
                cmd.LE = lenR;
            }
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            // On a plain request, SW1 0x61 with SW2 one greater than lenR (for example 5 when lenR
            // is 4) means the card offers one byte more than the random, matching the algorithm
            // byte of a professional reply, so the reply is parsed as professional.
            if (!(forProCard | forMultApp) && (0x61 == rsp.SW1) && (lenR + 1 == rsp.SW2)) {
                forProCard = true;
            }
            int algCode, len;
            // Algorithm code 0 leaves the choice to the card; a professional or multi-application
            // reply names the chosen algorithm in its first byte.
            if ((int) algorithm == 0) {
                if (forProCard | forMultApp) {
                    algorithm = (CryptAlgo) rsp.FetchBasicByte();
                }
                else {
                    // Old Basic Card - try a guess
                    len = GetKeyLength(key);
                    // A card that does not name its algorithm is assumed to use triple DES for
                    // keys of 16 bytes or more and single DES otherwise; an 8-byte key gives Des.
                    if (16 <= len) {
                        algorithm = CryptAlgo.TripleDes;
                    }
                    else {
                        algorithm = CryptAlgo.Des;
                    }

                }
            }
            else {
                if (forProCard | forMultApp) {
                    // When the terminal named the algorithm, the card must echo the same code,
                    // otherwise the session start fails with swUnexpectedResponse.
                    algCode = rsp.FetchBasicByte() & 0xff;
                    if (algCode != (int) algorithm) {
                        throw new BasicCard.GenericCards.CardServiceException(StatusWord.swUnexpectedResponse);
                    }
                }
            }
            // The rest of the reply is the card random RB, which the AES/DES and EAX filters mix
            // with RA into their IV or nonce.
            byte[] cpcRandom = rsp.FetchBasicString().Characters;
            // The filter is chosen by code range: above 0x80 CryptOmac (no randoms used), 0x41 to
            // 0x80 CryptEax, 0x40 and below CryptAesDes; for example 0x81 selects OMAC.
            if (0x80 < (int) algorithm) {
                crypt = new CryptOmac(this, encryptionKey, algorithm);
            }
            else if (0x40 < (int) algorithm) {
                crypt = new CryptEax(this, encryptionKey, algorithm, cardRandom, cpcRandom);
            }
            else {
                // The professional flag passed on includes a card detected as professional from
                // its status word above.
                crypt = new CryptAesDes(this, encryptionKey, algorithm, cardRandom, cpcRandom, forProCard | forMultApp);
            }
            // The filter needs the transport protocol because under T=0 the EAX and OMAC filters
            // overwrite the last tag byte with the expected length.
            crypt.SetProtocol(pconn.Protocol);
            // From here on the connection routes traffic through this filter until
            // OnResetEncryption clears it.
            pconn.CommandAndResponseCrypt = crypt;
            // Algorithm and key are recorded only after the filter is installed, so a failure
            // earlier in this method leaves the previous values in place.
            this.algo = algorithm;
            this.key = key;
        }
        /// <summary>
        /// Returns the service to plain traffic: no algorithm, key number -1 and no filter on the
        /// connection; called after a successful end command and from each filter's Reset.
        /// </summary>
        internal void OnResetEncryption() {
            algo = CryptAlgo.None;
            key = -1;
            pconn.CommandAndResponseCrypt = null;
        }
        // Normal encrypted  communications
        virtual internal protected void CmdStartEncryption(
            int key,
            CryptAlgo algorithm
            ) {
            // A shared connection must be locked, because the session's IV or nonce state would
            // break if another user's commands passed through the filter.
            if (connection.Shared && !connection.Locked) {
                throw new CommsException("Encryption requires exclusive access to smart card. Use lock()");
            }
            // Plain session: a 4-byte terminal random, and the card may still turn out to be
            // professional through the status-word test in IntStartEncryption.
            IntStartEncryption(algorithm, key, 4, false, false);
        }
        // Professional encrypted  communications
        virtual internal protected void CmdProEncryption(
            int key,
            CryptAlgo algorithm
            ) {
            if (connection.Shared && !connection.Locked) {
                throw new CommsException("Encryption requires exclusive access to smart card. Use Lock()");
            }
            // Professional session: an 8-byte terminal random and a professional reply expected
            // from the start.
            IntStartEncryption(algorithm, key, 8, true, false);
        }
        // Multi-application (smart memory) encrypted  communications
        virtual internal protected void CmdSMEncryption(
            int keyCID,
            CryptAlgo algorithm,
            int lenR
            ) {
            if (connection.Shared && !connection.Locked) {
                throw new CommsException("Encryption requires exclusive access to smart card. Use Lock()");
            }
            // The caller chooses the random length; SMEncryptionByCid and AutoEncryption pick 0, 4
            // or 8 from the algorithm or key length.
            IntStartEncryption(algorithm, keyCID, lenR, false, true);
        }
        // Smart memory authentication
        virtual internal protected void CmdSMAuthentication(int keyCID, CryptAlgo algorithm) {
            // Passes a random length of 0, so RA is empty; only the OMAC filter accepts that,
            // since CryptAesDes and CryptEax demand a minimum random length.
            CmdSMEncryption(keyCID, algorithm, 0);
        }

        // Start an encrypted session with automatic algorithm choice.  If the
        // card does not know the algorithm, fall back to CryptAlgo.SglfsrCrc;
        // if it needs a key component, start a multi-application session.
        virtual internal protected void AutoEncryption(int keyNum,  BasicCardString keyName) {
            // Keys of 16 bytes or more try the professional start first; shorter keys, including a
            // missing key that measures 0, go straight to the plain start.
            bool longKey = (16 <= GetKeyLength(keyNum));

            try {
                // Step 1 - try a "normal" session initiation
                if (longKey) {
                    // Tries the professional start with the algorithm left to the card.
                    try {
                        CmdProEncryption(keyNum, CryptAlgo.Auto);
                    } catch (CommsException e) {
                        // swLcLeError from the professional attempt leads to a retry in plain form
                        // with the same key; any other status is thrown on to the outer handler.
                        if (e.SW1SW2 == StatusWord.swLcLeError) {
                            // Probably too short key - try normal encryption anyway
                            CmdStartEncryption(keyNum, CryptAlgo.Auto);
                        }
                        else {
                            // Rethrown exceptions reach the outer catch below, so an
                            // swUnknownAlgorithm or swBadComponentType here still gets the
                            // fallbacks.
                            throw e;
                        }
                    }
                }
                else {
                    // Short keys start a plain session with the algorithm left to the card.
                    CmdStartEncryption(keyNum, CryptAlgo.Auto);
                }
            } catch (CommsException e) {
                // Status words other than the two handled here are passed on to the caller.
                switch (e.SW1SW2) {
                    // The card knows no algorithm it can choose itself, so the session is retried
                    // with the fixed SglfsrCrc algorithm.
                    case StatusWord.swUnknownAlgorithm:
                        // Step 2: try a simple session initiation
                        CmdStartEncryption(keyNum, CryptAlgo.SglfsrCrc);
                        break;
                    // The card expects a key component, so the session is started in
                    // multi-application form instead.
                    case StatusWord.swBadComponentType:
                        // Step 3: try a multiapplication session initiation
                        int keyCID = CmdFindComponent(BasicCard.BasicCards.Components.ComponentType.Key, keyName);
                        // Copies the key stored under keyNum to the CID, because
                        // IntStartEncryption looks keys up by the number sent to the card.
                        keys.IndexKey(keyCID, keyNum);
                        // The random length follows the key length: 8 bytes for keys of 16 bytes
                        // or more, otherwise 4.
                        if (longKey) {
                            CmdSMEncryption(keyCID, CryptAlgo.Auto, 8);
                        }
                        else {
                            CmdSMEncryption(keyCID, CryptAlgo.Auto, 4);
                        }
                        break;
                    // Any other status from the first attempt is passed on unchanged.
                    default:
                        throw e;
                }
            }
        }
        virtual internal protected void AutoEncryption(int keyNum,  String keyName) {
            // The key component name is encoded as ISO-8859-1 before the card is searched for it.
            AutoEncryption(keyNum, new BasicCardString(keyName, "iso-8859-1"));
        }

        // Store the key and start an algorithm correct (multi-application) 
        // encrypted maintenance communications session with the card.
        virtual internal protected void SMEncryptionByCid(
            int keyCID,
            byte[] keyVal,
            CryptAlgo algorithm
            ) {
            // The key is stored under the CID first, because IntStartEncryption reads it back by
            // that number.
            SetKey(keyCID, keyVal);
            // The random length follows the filter the code selects: 0x40 and below (CryptAesDes)
            // uses 4, 0x41 to 0x80 (CryptEax, which needs at least 8) uses 8, and above 0x80
            // (CryptOmac) uses 0.
            if (0x80 >= (int) algorithm) {
                if (0x40 >= (int) algorithm) {
                    CmdSMEncryption(keyCID, algorithm, 4);
                }
                else {
                    CmdSMEncryption(keyCID, algorithm, 8);
                }
            }
            else {
                CmdSMEncryption(keyCID, algorithm, 0);
            }
        }
        // Store the key and start an algorithm correct (multi-application) 
        // encrypted maintenance communications session with the card.
        //   This version of the function takes the name of the
        // key component rather than its component ID.
        virtual internal protected void SMEncryptionByName(
            BasicCardString keyComponent,
            byte[] keyVal,
            CryptAlgo algorithm
            ) {
            // A component name the card cannot find fails here, before any key is stored.
            int cid = CmdFindComponent(BasicCard.BasicCards.Components.ComponentType.Key, keyComponent);
            SMEncryptionByCid(cid, keyVal, algorithm);
        }
        // Store the key and start an algorithm correct (multi-application) 
        // encrypted maintenance communications session with the card.
        // This version of the SM functions uses a string component name
        // rather than a BasicCardString.
        virtual internal protected void SMEncryptionByName(
            String keyComponent,
            byte[] keyVal,
            CryptAlgo algorithm
            ) {
            // The name is encoded as ISO-8859-1 and the call goes on to the BasicCardString
            // overload.
            SMEncryptionByName(new BasicCardString(keyComponent, "iso-8859-1"), keyVal, algorithm);
        }
        
        // End an encrypted channel between the card and the terminal.
        // Remember CLA = C0, INS = 12
        virtual internal protected void CmdEndEncryption() {
            // when leaving encrypted communication do not expect
            // an encrypted response
            if (null != crypt) {
                // The end command is still encrypted, but the card's answer is not, so decryption
                // is switched off for this one exchange.
                crypt.SetCryptOptions(true, false);
            }
            // Any failure while sending or checking the status leaves the filter installed and the
            // session state unchanged.
            try {
                BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEndEncryption);
                cmd.DisableLE();
            
                BasicCardResponse rsp = DoCommandAndResponse(cmd);
                rsp.CheckSW1SW2();
                // Session state is cleared only after the card confirmed the end with a good
                // status word.
                OnResetEncryption();
            } finally {
                if (null != crypt) {
                    // Restores both directions in every case, so a failed end leaves the filter
                    // working as it did before the call.
                    crypt.SetCryptOptions(true, true);
                }
            }
        }

        // Test the Basic Card APDU layer.
        // Remember CLA = C0, INS = 14
        virtual internal protected BasicCardString CmdEcho(byte increment, BasicCardString str) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsEcho);
            // P1 carries the increment value that the card applies to the echoed bytes.
            cmd.P1 = increment;
            cmd.AppendBasicString(str);
            // Exactly as many bytes are expected back as were sent.
            cmd.LE = str.Length;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
            BasicCardString result = rsp.FetchBasicString();
            // The reply carries only bytes, so the character set of the input string is copied
            // onto the result.
            result.CharsetID = str.CharsetID;

            return result; 
        }
                
        // Assign a node address.
        // Remember CLA = C0, INS = 16
        virtual internal protected void CmdAssignNad(byte nad) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsAssignNad);
            // The node address travels in P1; no data is sent and none is expected.
            cmd.P1 = nad;
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
        
        // Interface command 18
        virtual internal protected byte[] CmdFileIO(
            byte syscode,
            byte filenum,
            byte[] commanddata,
            byte responselen
            ) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsFileIo);
            // P1 and P2 carry the system code and the file number; the command data follows as a
            // BasicCard string.
            cmd.P1 = syscode;
            cmd.P2 = filenum;
            cmd.AppendBasicString(commanddata);
            // Under T=0 a nonzero expected length is raised by one, for example 10 becomes 11; a
            // length of 0 is left as it is.
            if (responselen != 0 && pconn.Protocol == 0) {
                // T=0 protocol require increase responselen by one
                responselen++;
            }
            cmd.LE = responselen;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            // The raw reply is returned; interpreting it is left to the caller, such as
            // BasicCardFileIO.
            return rsp.Data;
        }

        // Get a random challenge from the card.
        // Remember CLA = C0, INS = 40
        virtual internal protected byte[] CmdGetChallenge(int challengeLen) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsGetChallenge);
            // The challenge length goes straight into Le; ExternalAuthenticate asks for one cipher
            // block.
            cmd.LE = challengeLen;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            return rsp.Data;
        }
                
        // Authenticate the terminal with an encrypted challenge.
        // Remember CLA = C0, INS = 42
        virtual internal protected void CmdExternalAuthenticate(
            int keyCID,
            CryptAlgo algorithm,
            byte[] response
            ) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsExternalAuthenticate);
            // Only the low 16 bits of the CID are sent in P1P2.
            cmd.P1P2 = (short) (keyCID & 0xffff);
            // The body starts with the algorithm's low byte, followed by the encrypted challenge
            // as a BasicCard string.
            cmd.AppendBasicByte((byte) (((int) algorithm) & 0xff));
            cmd.AppendBasicString(response);
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
        
        // Let the card authenticate itself by encrypting a challenge.
        // Remember CLA = C0, INS = 44
        virtual internal protected byte[] CmdInternalAuthenticate(
            int keyCID,
            CryptAlgo algorithm,
            byte[] challenge
            ) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsInternalAuthenticate);
            cmd.P1P2 = (short) (keyCID & 0xffff);
            cmd.AppendBasicByte((byte) (((int) algorithm) & 0xff));
            cmd.AppendBasicString(challenge);
            // The card answers with an encrypted block of the same length as the challenge, so Le
            // equals the challenge length.
            cmd.LE = challenge.Length;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            return rsp.Data;
        }

        //
        // PRO SECURITY COMMANDS
        //

        // Submit a password for a key component to the card.
        // Remember CLA = C0, INS = 46
        virtual internal protected void CmdVerify(
            int keyCID,
            BasicCardString password
            ) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsVerify);
            // The key component is named by its CID in P1P2, and the password follows in the body.
            cmd.P1P2 = (short) (keyCID & 0xffff);
            cmd.AppendBasicString(password);
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
                
        //
        // PRO SMART MEMORY COMMANDS
        //

        // Query the Free Memory of the Basic Smart Memory Card.
        //
        // The first element in the returned memory is the free memory,
        // the second is the total memory reservation size. 
        // Values are in bytes.
        // Remember CLA = C0, INS = 48
        virtual internal protected int[] CmdGetFreeMemory() {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsGetFreeMemory);
            // Four bytes are expected, read as two unsigned 16-bit values: free memory and then
            // the total reservation.
            cmd.LE = 4;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            int[] memoryData = new int[2];
            // Masked to 16 bits, as in CmdEepromSize.
            memoryData[0] = rsp.FetchBasicInteger() & 0xffff;
            memoryData[1] = rsp.FetchBasicInteger() & 0xffff;

            return memoryData;
        }
                
        // Select the Basic Card application which is identified by its name.
        // Remember CLA = C0, INS = A0
        virtual internal protected void CmdSelectApplication(BasicCardString filename) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsSelectApplication);
            // The application is named by its file name alone; P1 and P2 stay at their defaults.
            cmd.AppendBasicString(filename);
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
                
        // Create and store a new component in a Smart Memory Application.
        // Remember CLA = C0, INS = A2
        virtual internal protected int CmdCreateComponent(
            BasicCard.BasicCards.Components.ComponentType componentType,
            BasicCardString pathname,
            byte[] attributes,
            byte[] data
            ) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsCreateComponent);
            // The component type goes into P1, so it must fit in one byte.
            cmd.P1 = (byte) componentType;
            // The body starts with the name length and then the attribute length, one byte each,
            // so names and attribute blocks longer than 255 bytes wrap around.
            cmd.AppendBasicByte((byte) (pathname.Length & 0xFF));
            // A null attribute array is sent as a zero length with no bytes; the name follows
            // the two lengths.
            if (attributes == null) {
                cmd.AppendBasicByte(0);
                // The raw name bytes are appended after both length bytes with no prefix of their
                // own, because their length has already been given.
                cmd.Append(pathname.Characters);
            }
            else {
                // With attributes, the attribute count is the second length byte and the attribute
                // bytes follow the name.
                cmd.AppendBasicByte((byte) (attributes.Length & 0xFF));
                cmd.Append(pathname.Characters);
                cmd.AppendBasicString(attributes);
            }
            // The component's data closes the body as a BasicCard string.
            cmd.AppendBasicString(data);
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            // The card returns the new component's CID as a 16-bit value.
            return rsp.FetchBasicInteger() & 0xffff;
        }
                
        // Delete a component from a Smart Memory Application.
        // Remember CLA = C0, INS = A4
        virtual internal protected void CmdDeleteComponent(int CID) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsDeleteComponent);
            // Components are addressed by their 16-bit CID in P1P2.
            cmd.P1P2 = (short) (CID & 0xffff);
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
                
        // Set up the attributes for a component in the Smart Memory Application.
        // Remember CLA = C0 INS = A6
        virtual internal protected void CmdWriteComponentAttr(int CID, byte[] attributes) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsWriteComponentAttr);
            cmd.P1P2 = (short) (CID & 0xffff);
            // The attribute bytes form the whole body and replace the component's current
            // attributes on the card.
            cmd.AppendBasicString(attributes);
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }

        // Read the attributes for a component in the Smart Memory Application.
        // Remember CLA = C0, INS = A8
        virtual internal protected byte[] CmdReadComponentAttr(int CID) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsReadComponentAttr);
            cmd.P1P2 = (short) (CID & 0xffff);
            // Attribute blocks vary in size, so the length is left to the card.
            cmd.LE = 0;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            return rsp.Data;
        }
                
        // Write the data in the body of a component in the Smart Memory Application.
        // Remember CLA = C0, INS = AA
        virtual internal protected void CmdWriteComponentData(int CID, byte[] data)  {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsWriteComponentData);
            cmd.P1P2 = (short) (CID & 0xffff);
            // The new body data is appended as a BasicCard string; no reply data is expected.
            cmd.AppendBasicString(data);
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
        
        // Read the data in the body of a component in the Smart Memory Application.
        // Remember CLA = C0, INS = AC
        virtual internal protected byte[] CmdReadComponentData(int CID) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsReadComponentData);
            cmd.P1P2 = (short) (CID & 0xffff);
            // Le 0 leaves the length of the component body to the card.
            cmd.LE = 0;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            return rsp.Data;
        }
        
        // Search for a component of a particular type with a particular pathname.
        // Remember CLA = C0, INS = AE
        virtual internal protected int CmdFindComponent(
            BasicCard.BasicCards.Components.ComponentType componentType,
            BasicCardString pathname 
            ) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsFindComponent);
            // The component type travels in P1 and the path name in the body.
            cmd.P1 = (byte) componentType;
            cmd.AppendBasicString(pathname);
            // Exactly two bytes, the 16-bit CID, are expected; AutoEncryption, SMEncryptionByName
            // and the authentication methods all use this lookup.
            cmd.LE = 2;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
            int CID = rsp.FetchBasicInteger() & 0xffff;

            return CID;
        } 

        // Retrieve the name of a component.
        // Remember CLA = C0, INS = B0
        virtual internal protected BasicCardString CmdComponentName(int CID) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsComponentName);
            // The name is returned as the card encodes it; no character set is assigned here.
            cmd.P1P2 = (short) (CID & 0xffff);
            cmd.LE = 0;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();

            return rsp.FetchBasicString();
        }
        
        // Grant the permission described in a privilege component with respect to
        // a particular file name.
        // Remember CLA = C0, INS = B2
        virtual internal protected void CmdGrantPrivilege(
            int privilegeCID,
            BasicCardString filename
            ) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsGrantPrivilege);
            // P1P2 names the privilege component; the body names the file that receives the
            // permission.
            cmd.P1P2 = (short) (privilegeCID & 0xffff);
            cmd.AppendBasicString(filename);
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
        
        // Send a signature for the given key component to the card.
        // Remember CLA = C0, INS = B4
        virtual internal protected void CmdAuthenticateFile(
            int keyCID,
            byte[] signature
            ) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsAuthenticateFile);
            // P1P2 names the key component that the signature belongs to.
            cmd.P1P2 = (short) (keyCID & 0xffff);
            cmd.AppendBasicString(signature);
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
        
        // This returns a list of authorized privileges for the authentication
        // component specified in the filename.
        virtual internal protected int[] CmdReadRightsList(int start, int nmax, BasicCardString filename) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsReadRightsList);
            // Only the low byte of start is sent, so list positions above 255 wrap.
            cmd.P1 = (byte) (start & 0xff);
            cmd.AppendBasicString(filename);
            // Each right is a 16-bit value, so nmax rights need nmax times 2 bytes.
            cmd.LE = nmax * 2;
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
            // An odd trailing byte is dropped: 7 reply bytes give 3 rights.
            int n = rsp.Length / 2;
            int[] rights = new int[n];
            for (int i = 0; i < n; i++) {
                rights[i] = rsp.FetchBasicInteger() & 0xffff;
            }

            return rights;
        }

        // Signal a phase of the load sequence to the card.
        virtual internal protected void CmdLoadSequence(LoadSequencePhase phase) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsLoadSequence);
            // The phase code travels in P1 and has to fit in one byte.
            cmd.P1 = (byte) phase;
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }

        // Starts a Secure Transport session.
        virtual internal protected void CmdSecureTransportStartSession(int keyCID, CryptAlgo algorithm, byte[] nonce) {
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsSecureTransport);
            // P1P2 carries the key CID, and the body holds the algorithm byte followed by the
            // nonce.
            cmd.P1P2 = (short) (keyCID & 0xffff);
            cmd.AppendBasicByte((byte) (((int) algorithm) & 0xff));
            cmd.AppendBasicString(nonce);
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
        // Ends a Secure Transport session.
        virtual internal protected void CmdSecureTransportEndSession() {
            // The end uses the same INS as the start but sends no key, algorithm or nonce.
            BasicCardCommand cmd = new BasicCardCommand(ClaBasicCard, InsSecureTransport);
            cmd.DisableLE();
        
            BasicCardResponse rsp = DoCommandAndResponse(cmd);
            rsp.CheckSW1SW2();
        }
        
        // Store an encryption key for a key number.
        protected void SetKey(int keyNumber, byte[] key) {
            // Passing a null key removes the entry for that number.
            keys.SetKey(keyNumber, key);
        }

        // Store an encryption key for a key component name.
        protected void SetKey(String keyComponent, byte[] key) {
            // Component names are upper-cased inside the store, so lookups by name ignore case.
            keys.SetKey(keyComponent, key);
        }

        // Store an encryption key for a key component name.
        protected void SetKey(BasicCardString keyComponent, byte[] key) {
            // Stored under the string form of the name, which GetKey(String) looks up the same
            // way.
            keys.SetKey(keyComponent.ToString(), key);
        }
        
        // Look up key length in bytes
        protected int GetKeyLength(int keyNumber) {
            // A missing key counts as length 0, which AutoEncryption treats as a short key.
            byte[] key = keys.GetKey(keyNumber);
            if (key == null) {
                return 0;
            }
            return key.Length;
        }
        // Look up key length in bytes
        private int GetKeyLength(String keyComponent) {
            byte[] key = keys.GetKey(keyComponent);
            if (key == null) {
                return 0;
            }
            return key.Length;
        }

        /// <summary>
        /// -1 while no session is active, otherwise the key number or CID the session started with.
        /// </summary>
        protected int KeyNumber {
            get {
                return key;
            }
        }

        /// <summary>
        /// CryptAlgo.None while no session is active; the AES/DES filter reads this field to choose
        /// between its AES and DES error codes.
        /// </summary>
        protected CryptAlgo Algorithm {
            get {
                return algo;
            }
        }

        /// <summary>
        /// Maps key numbers and upper-cased component names to key bytes; boxed ints and strings
        /// are different key types, so key 1 and the name "1" never collide.
        /// </summary>
        private class BCKeyStore
        {
            /// <summary>
            /// A Hashtable indexer returns null for a missing key, which GetKey passes on and the
            /// callers test for.
            /// </summary>
            System.Collections.IDictionary store = new System.Collections.Hashtable();
            
            /// <summary>
            /// A null key removes the entry, so stores never hold null values.
            /// </summary>
            void IntSetKey(object id, object encryptionKey) {
                if (encryptionKey == null) {
                    store.Remove(id);
                    return;
                }

                // Insert
                store[id] = encryptionKey;
            }

            public void SetKey(int keynumber, byte[] encryptionKey) {
                IntSetKey(keynumber, encryptionKey);
            }

            public void SetKey(String keyComponent, byte[] encryptionKey) {
                // Upper-casing uses the current culture, and GetKey(String) does the same, so both
                // sides agree.
                String upKC = keyComponent.ToUpper();
                IntSetKey(upKC, encryptionKey);
            }

            /// <summary>
            /// Copies the entry from oldKeynumber to newKeynumber; if the old entry is missing, any
            /// entry under the new number is removed.
            /// </summary>
            public void IndexKey(int newKeynumber, int oldKeynumber) {
                Object keyData = GetKey(oldKeynumber);
                int newKey = newKeynumber;
                IntSetKey(newKey, keyData);
            }

            public byte[] GetKey(int keynumber) {
                // The cast assumes every stored value is a byte array, which holds because every
                // SetKey overload stores only byte arrays.
                return (byte[]) store[keynumber];
            }
            public byte[] GetKey(String keyComponent) {
                String upKC = keyComponent.ToUpper();
                return (byte[]) store[upKC];
            }
        }
        /// <summary>
        /// Created on first use under a lock on this service, so concurrent callers share a single
        /// BasicCardFileIO.
        /// </summary>
        protected internal virtual BasicCard.BasicCards.FileSys.BasicCardFileIO FileIO {
            get {
                lock (this) {
                    if (fileio == null) {
                        fileio = new BasicCard.BasicCards.FileSys.BasicCardFileIO(this);
                    }
                    return fileio;
                }
            }
        }
        /// <summary>
        /// Builds a single-block cipher for challenge-response authentication; only triple DES, DES
        /// and the three OMAC AES sizes are accepted, and the key is cut to the algorithm's length.
        /// </summary>
        private BlockCrypt CreateCrypt(CryptAlgo algorithm, byte[] key) {
            // select key length for algorithm
            int len;
            BaseAlgorithm balgo;
            switch (algorithm) {
                case CryptAlgo.TripleDes:
                    len = 16;
                    balgo = BaseAlgorithm.TripleDes;
                    break;
                case CryptAlgo.Des:
                    len = 8;
                    balgo = BaseAlgorithm.Des;
                    break;
                case CryptAlgo.OmacAes128:
                    len = 16;
                    balgo = BaseAlgorithm.Aes;
                    break;
                case CryptAlgo.OmacAes192:
                    len = 24;
                    balgo = BaseAlgorithm.Aes;
                    break;
                case CryptAlgo.OmacAes256:
                    len = 32;
                    balgo = BaseAlgorithm.Aes;
                    break;
                default:
                    throw new BasicCard.GenericCards.CardServiceException(StatusWord.swUnknownAlgorithm);
            }

            // The algorithm is checked before the key, so an unknown algorithm is reported even
            // when no key is stored.
            if (key == null) {
                throw new BasicCard.GenericCards.CardServiceException(StatusWord.swKeyNotFound);
            }
            if (key.Length < len) {
                throw new BasicCard.GenericCards.CardServiceException(StatusWord.swKeyTooShort);
            }
            byte[] keydata = key;
            // A longer key is cut, not rejected: a 24-byte key for TripleDes keeps its first 16
            // bytes.
            if (key.Length > len) {
                keydata = new byte[len];
                Array.Copy(key, 0, keydata, 0, len);
            }

            return new BlockCrypt(balgo, keydata);
        }
        /// <summary>
        /// Proves the card holds the key: a random block is sent in clear, the card returns it
        /// encrypted, and the local encryption must match byte for byte.
        /// </summary>
        virtual internal protected void InternalAuthenticate(
            BasicCardString keyComponent,
            CryptAlgo algorithm) {
            int cid = CmdFindComponent(BasicCard.BasicCards.Components.ComponentType.Key, keyComponent);
            // A key stored by component name takes precedence; the key stored under the card's CID
            // is the fallback.
            byte[] keydata = keys.GetKey(keyComponent.ToString());
            if (keydata == null) {
                keydata = keys.GetKey(cid);
            }
            BlockCrypt bcrypt = CreateCrypt(algorithm, keydata);
            // The challenge is exactly one cipher block: 8 bytes for DES algorithms and 16 for
            // AES.
            int len = bcrypt.BlockLen;
            byte[] challenge = new byte[len];
            random.GetBytes(challenge);
            // The challenge must be sent before the next line encrypts it in place; otherwise the
            // card would receive ciphertext.
            byte[] encChallenge = CmdInternalAuthenticate(cid, algorithm, challenge);
            bcrypt.Encrypt(challenge, 0);
            // A missing reply or one of the wrong length fails with swBadAuthenticate before the
            // bytes are compared.
            if ((null == encChallenge) || (encChallenge.Length != challenge.Length)) {
                throw new BasicCard.GenericCards.CardServiceException(StatusWord.swBadAuthenticate);

            }
            // Every byte must match; the first difference fails the authentication.
            for (int i = 0; i < encChallenge.Length; i++) {
                if (encChallenge[i] != challenge[i]) {
                    throw new BasicCard.GenericCards.CardServiceException(StatusWord.swBadAuthenticate);
                }
            }
        }
        virtual internal protected void InternalAuthenticate(String keyComponent, CryptAlgo algorithm) {
            BasicCardString bcKeyComponent = new BasicCardString(keyComponent, "iso-8859-1"); 
            InternalAuthenticate(bcKeyComponent, algorithm);
        }
        /// <summary>
        /// Proves the terminal holds the key: the card's challenge is encrypted locally and sent
        /// back for the card to check.
        /// </summary>
        virtual internal protected void ExternalAuthenticate(
            BasicCardString keyComponent,
            CryptAlgo algorithm) {
            int cid = CmdFindComponent(BasicCard.BasicCards.Components.ComponentType.Key, keyComponent);
            byte[] keydata = keys.GetKey(keyComponent.ToString());
            if (keydata == null) {
                keydata = keys.GetKey(cid);
            }
            BlockCrypt bcrypt = CreateCrypt(algorithm, keydata);
            int len = bcrypt.BlockLen;
            // Asks for exactly one block, so the local cipher can encrypt it in a single step.
            byte[] challenge = CmdGetChallenge(len);
            // Encrypts in place, so the same array now holds the answer that is sent.
            bcrypt.Encrypt(challenge, 0);
            CmdExternalAuthenticate(cid, algorithm, challenge);
        }
        virtual internal protected void ExternalAuthenticate(String keyComponent, CryptAlgo algorithm) {
            BasicCardString bcKeyComponent = new BasicCardString(keyComponent, "iso-8859-1");
            ExternalAuthenticate(bcKeyComponent, algorithm);
        }
        
        //
        // END of API methods
        // 
        // Methods for defining basic card selection criteria
        // may be found in this nested class.
        [CLSCompliantAttribute(true)]
        abstract public class AbstractBasicCardSelector : BasicCard.GenericCards.ProcessorCardSelector
        {
            /// <summary>
            /// Each check is off until a subclass switches it on; WantThisCard skips the checks
            /// that are off.
            /// </summary>
            bool checkATR = false;
            bool checkApplicationID = false;
            bool checkCustom = false;
            bool checkCardID = false;
            /// <summary>
            /// Stays true until SelectApplication stores a file name, which requires an exclusive
            /// connection.
            /// </summary>
            bool canShare = true;

            // Only help out subclasses with these common state variables.
            protected AbstractBasicCardService service;

            /// <summary>
            /// The service given here is the one that later receives the chosen application file.
            /// </summary>
            public AbstractBasicCardSelector(AbstractBasicCardService service) {
                this.service = service;
            }
            // Optionally process ATR history bytes.
            // Returns true if the ATR is acceptable 
            virtual protected bool AcceptThisAtr(BasicCard.ProcessorCards.ProcessorCardAtr atr) {
                // The base version rejects every ATR, so a subclass that turns on CheckAtr must
                // override this.
                return false;
            }
            protected bool CheckAtr {
                get {
                    return checkATR;
                }
                set {
                    checkATR = value;
                }
            }

            // Query the installed applications.
            // Returns true if this is the correct SMO.
            virtual protected bool AcceptThisApplicationID(BasicCardString appId) {
                // The base version accepts no application, so turning on CheckApplicationID
                // without an override rejects every card.
                return false;
            }
            protected bool CheckApplicationID {
                get {
                    return checkApplicationID;
                }
                set {
                    checkApplicationID = value;
                }
            }

            protected bool CheckCustom {
                get {
                    return checkCustom;
                }
                set {
                    checkCustom = value;
                }
            }

            /// <summary>
            /// Receives the card ID read with kind 2, or null when the card did not answer that
            /// request.
            /// </summary>
            virtual protected bool AcceptThisCard(BasicCardString cardID) {
                return false;
            }
            protected bool CheckCardID {
                get {
                    return checkCardID;
                }
                set {
                    checkCardID = value;
                }
            }
            // Returns true if the card is acceptable.
            virtual protected bool AcceptThisCard(BasicCardService service) {
                return false;
            }

            // Remember the application file to be selected on connection
            protected void SelectApplication(BasicCardService service, BasicCardString applicationFileName) {
                // The name is stored on the service this selector was built for, not on the probe
                // service passed in, so the real service selects it when its Init runs.
                this.service.applicationFile = applicationFileName;
                canShare = false;
            }
            
            /// <summary>
            /// The cheapest test comes first: the ATR is checked without connecting, and a probe
            /// connection is opened only if a check needs to talk to the card.
            /// </summary>
            override public bool WantThisCard(BasicCard.Terminals.ICardReader reader) {
                // No processor-card ATR means the card is not wanted.
                BasicCard.ProcessorCards.ProcessorCardAtr atr = GetProcessorCardAtr(reader);
                if (atr == null) {
                    return false;
                }
                // check the ATR if required
                if (checkATR) {
                    if (!AcceptThisAtr(atr)) {
                        return false;
                    }
                }
                // establish a BasicCardService to do any more card checking
                BasicCardService bserv = null;
                BasicCard.Terminals.ICardConnection conn = null;
                try {
                    // A temporary probe service is used so that the service being selected is not
                    // initialised against this reader.
                    bserv = new BasicCardService();
                    // The probe may run over a shared connection because it only reads
                    // information.
                    bserv.doesNeedExclusiveConnection = false;
                    if (checkApplicationID || checkCardID || checkCustom) {
                        conn = reader.Connect(true);
                        // The probe's applicationFile is null, so its Init never selects an
                        // application.
                        bserv.Init(conn);
                    }

                    if (checkCardID) {
                        BasicCardString cardID = null;
                        try {
                            // A CommsException here leaves cardID null and the decision to
                            // AcceptThisCard.
                            cardID = bserv.CmdGetApplicationID(0, 2);
                        }
                        catch (CommsException) {
                        }
                        // A rejected card ID ends the search before any application is looked up.
                        if (!AcceptThisCard(cardID)) {
                            return false;
                        }
                    }
                    if (checkApplicationID) {
                        // query the applications available on the smart memory card
                        // until one is accepted or the list ends.
                        bool isNext = true;
                        bool wanted = false;
                        bool isFinished = false;
                        int i = 0;
                        // Walks index 0, 1, 2 and so on until an application is accepted or an
                        // error ends the list.
                        while (isNext && !wanted) {
                            try {
                                // Kind 0 returns the application ID at the current index.
                                BasicCardString appId = bserv.CmdGetApplicationID(i, 0);
                                if (AcceptThisApplicationID(appId)) {
                                    wanted = true;
                                }

                                // Okay, this is it, pick one.
                                if (wanted) {
                                    if (i == 0) {
                                        isFinished = true;
                                    }
                                    // Kind 1 returns the file name of the same entry, which Init
                                    // later selects.
                                    BasicCardString applicationFileName = bserv.CmdGetApplicationID(i, 1);
                                    // We can't select the application - we can't
                                    // share access to the card with another thread
                                    SelectApplication(bserv, applicationFileName);
                                    // Set once an application has been picked; the test after the
                                    // loop needs both flags.
                                    isFinished = true;
                                }
                            }
                            catch (CommsException e) {
                                switch (e.SW1SW2) {
                                // A missing application at index 0 does not end the search, so the
                                // loop goes on to index 1; at any later index it means the list
                                // has ended.
                                case StatusWord.swApplicationNotFound:
                                    // The search is done!
                                    if (i > 0) {
                                        isNext = false;
                                    }
                                    break;
                                // A card that does not know list indices offers only its main
                                // application, so the walk stops.
                                case StatusWord.swP1P2Error:
                                    isNext = false;
                                    // Only main application is accessible
                                    break;
                                // Any other status is logged and ends the walk, so the card is
                                // rejected unless an application was already accepted.
                                default:
                                    // Handle all other exceptions here
                                    BasicCard.Logging.BasicCardLogger.Instance.LogException(base.GetType().Name, "WantThisCard", e);
                                    isNext = false;
                                    break;
                                }
                            }
                            // The index advances after errors as well, which is how a missing
                            // index 0 moves on to 1.
                            i++;
                        }

                        // Without an accepted and selected application the card is not wanted.
                        if (!wanted || !isFinished) {
                            return false;
                        }
                    }
                    // The custom check runs last, with the probe still connected.
                    if (checkCustom && !AcceptThisCard(bserv)) {
                        return false;
                    }
                    return true;
                }
                catch (CommsException e) {
                    BasicCard.Logging.BasicCardLogger.Instance.Log(BasicCard.Logging.BasicCardLogLevel.Finer,
                        "Card not accepted because of CommsException {0}", e);
                    // Any communication failure during probing rejects the card rather than
                    // passing the error on.
                    return false;
                }
                finally {
                    if (conn != null) {
                        try {
                            // The probe connection is released on every path, including returns
                            // from inside the try block.
                            conn.Dispose(false);
                        }
                        catch (BasicCard.Terminals.CardReaderException e) {
                            BasicCard.Logging.BasicCardLogger.Instance.LogException(base.GetType().Name, "WantThisCard", e);
                        }
                    }
                }
            }
            
            /// <summary>
            /// False once SelectApplication has run, telling the framework that this card cannot be
            /// shared.
            /// </summary>
            override public bool CanShare {
                get {
                    return canShare;
                }
            }
        }
        
        public class BasicCardSelector : AbstractBasicCardSelector
        {
            BasicCardString appId = null;
            byte[] atrHistory = null;            // ATR History
            byte[] atrHistMask = null;       // ATR History Mask

            /// <summary>
            /// ATR checking is on by default, but AcceptThisAtr accepts every card until a history
            /// pattern is set.
            /// </summary>
            public BasicCardSelector(AbstractBasicCardService service) : base(service)
            {
                CheckAtr = true;
            }
            // Check the installed AID's
            public BasicCardString ApplicationID {
                get {
                    return appId;
                }
                set {
                    // The lock keeps the ID and its check flag consistent for
                    // AcceptThisApplicationID, which reads appId under the same lock.
                    lock (this) {
                        appId = value;
                        // Setting null switches the application check off again.
                        CheckApplicationID = (null != appId);
                    }
                }
            }

            public BasicCardString AtrHistory {
                get {
                    return new BasicCardString(atrHistory);
                }
                set {
                    lock (this) {
                        // The history bytes become the pattern with a mask of the same length.
                        if (value != null) {
                            atrHistory = value.Characters;
                            atrHistMask = new byte[value.Length];
                            // The default mask is all bits on - exact match required
                            for (int i = 0; i < atrHistMask.Length; i++) {
                                atrHistMask[i] = 0xff;
                            }
                        }
                        else {
                            // Clearing the history leaves the old mask in place; AcceptThisAtr
                            // returns true before it uses the mask.
                            atrHistory = null;
                        }
                    }
                }
            }

            // Set up your own ATR History bytes with a mask indicating   
            // which bits within the history are important for comparison.
            public void SetAtrHistory(byte[] history, byte[] mask) {
                // Both arrays are stored as given; the mask length decides how many history bytes
                // are compared, so the history must be at least as long as the mask.
                lock (this) {
                    atrHistory = history;
                    atrHistMask = mask;
                }
            }
            override protected bool AcceptThisApplicationID(BasicCardString appId) {
                bool result;
                
                lock (this) {
                    // Reached only when CheckApplicationID is true, which means appId was non-null
                    // when it was last set.
                    result = this.appId.Equals(appId);
                }

                return result;
            }
            // Return true if the card ATR History matches the pattern.
            override protected bool AcceptThisAtr(BasicCard.ProcessorCards.ProcessorCardAtr atr) {
                lock (this) {
                    // No pattern means every ATR is accepted.
                    if (atrHistory == null) {
                        return true;
                    }
                    try {
                        byte[] bytes = atr.HistoricalBytes;
                        if (bytes == null) {
                            return false;
                        }
                        // A card with fewer historical bytes than the mask is rejected; extra
                        // bytes beyond the mask are ignored.
                        if (bytes.Length < atrHistMask.Length) {
                            return false;
                        }
        
                        for (int i = 0; i < atrHistMask.Length; i++) {
                            // Only the bits set in the mask are compared: pattern 0x42, card byte
                            // 0x52 and mask 0x0F give (0x42 ^ 0x52) & 0x0F = 0x10 & 0x0F = 0, so
                            // the byte matches.
                            byte val = (byte) ((bytes[i] ^ atrHistory[i]) & atrHistMask[i]);
                            if (val != 0) {
                                return false;
                            }
                        }
                        return true;
                    }
                    catch (CommsException e) {
                        BasicCard.Logging.BasicCardLogger.Instance.LogException(base.GetType().Name, "AcceptThisAtr", e);

                        // A communication error means the ATR is not accepted.
                        return false;
                    }
                }
            }
        }
        
        // 
        // PRIVATE AND PROTECTED INSTANCE VARIABLES, INTERFACES, AND INNER CLASSES 
        //
        protected const byte ClaBasicCard = (byte) 0xC0;
        // Platform commands
        protected const byte InsGetState = 0x00;
        /// <summary>
        /// Each Ins constant is the instruction byte of one command method above; all of them are
        /// sent with the class byte ClaBasicCard.
        /// </summary>
        protected const byte InsEepromSize = 0x02;
        protected const byte InsClearEeprom = 0x04;
        protected const byte InsWriteEeprom = 0x06;
        protected const byte InsReadEeprom = 0x08;
        protected const byte InsEepromCrc = 0x0A;
        protected const byte InsSetState = 0x0C;
        protected const byte InsGetApplicationID = 0x0E;
        protected const byte InsStartEncryption = 0x10;
        protected const byte InsEndEncryption = 0x12;
        protected const byte InsEcho = 0x14;
        protected const byte InsAssignNad = 0x16;
        protected const byte InsFileIo = 0x18;
        protected const byte InsGetChallenge = 0x40;
        protected const byte InsExternalAuthenticate = 0x42;
        protected const byte InsInternalAuthenticate = 0x44;
        protected const byte InsVerify = 0x46;
        protected const byte InsGetFreeMemory = 0x48;
        // Smart memory commands
        protected const byte InsSelectApplication = 0xA0;
        /// <summary>
        /// Smart memory component commands, used for key lookup, component storage and rights
        /// management.
        /// </summary>
        protected const byte InsCreateComponent = 0xA2;
        protected const byte InsDeleteComponent = 0xA4;
        protected const byte InsWriteComponentAttr = 0xA6;
        protected const byte InsReadComponentAttr = 0xA8;
        protected const byte InsWriteComponentData = 0xAA;
        protected const byte InsReadComponentData = 0xAC;
        protected const byte InsFindComponent = 0xAE;
        protected const byte InsComponentName = 0xB0;
        protected const byte InsGrantPrivilege = 0xB2;
        protected const byte InsAuthenticateFile = 0xB4;
        protected const byte InsReadRightsList = 0xB6;
        protected const byte InsLoadSequence = 0xB8;
        protected const byte InsSecureTransport = 0xBA;
        /// <summary>
        /// In ISO 7816 an SW1 of 0x61 means response bytes are waiting and SW2 gives their count;
        /// IntStartEncryption tests that value.
        /// </summary>
        protected const byte sw1LeWarning = 0x61;
        /// <summary>
        /// Supplies the terminal randoms for session starts and the challenges for internal
        /// authentication.
        /// </summary>
        protected System.Security.Cryptography.RandomNumberGenerator random = 
            System.Security.Cryptography.RandomNumberGenerator.Create();
       

        // Reader connection object
        protected BasicCard.Terminals.IProcessorCardConnection pconn;

        // Card Service state variables
        BCKeyStore keys = new BCKeyStore();
        /// <summary>
        /// Together with key this records the active session; OnResetEncryption returns both to
        /// their idle values.
        /// </summary>
        CryptAlgo algo = CryptAlgo.None;
        int key = -1;
        
        /// <summary>
        /// Written by the selector and read by Init, which selects this application once the
        /// connection exists.
        /// </summary>
        BasicCardString applicationFile = null;
        // Command and Response Filter
        private BasicCard.ProcessorCards.ICommandAndResponseCrypt crypt = null;
        /// <summary>
        /// Created on first use through the FileIO property.
        /// </summary>
        private BasicCard.BasicCards.FileSys.BasicCardFileIO fileio = null;

        /// <summary>
        /// Filter for the DES and AES session algorithms: each command is packed with its header
        /// and a trailer, encrypted in CBC mode under an IV built from both randoms, and each good
        /// response is decrypted and its trailer checked.
        /// </summary>
        private class CryptAesDes :
            BasicCard.ProcessorCards.ICommandAndResponseCrypt
        {
            int protocol;
            
            bool encrypt = true;
            bool decrypt = true;
            /// <summary>
            /// One scratch buffer for both directions; each call overwrites it, so a returned
            /// ResponseApdu built from it is used before the next exchange.
            /// </summary>
            byte[] cryptBuffer = new byte[300];
            int lenCryptBuffer = 0;
            BasicCard.Crypto.Messaging.MessageCrypt mcrypt;
            /// <summary>
            /// Decides the packing format: professional packing adds a CRC-32 and zero padding, the
            /// enhanced format adds three trailer bytes.
            /// </summary>
            internal bool isProfessional;
            internal bool isDES;
            AbstractBasicCardService service;

            public CryptAesDes(
                AbstractBasicCardService service,
                byte[] keydata, 
                CryptAlgo algo,
                byte[] RA,
                byte[] RB,
                bool forProfessional
                ) {
                this.service = service;
                
                BaseAlgorithm balgo;
                int len;
                
                // Maps the algorithm to a base cipher and key length; any other code fails with
                // swUnknownAlgorithm.
                switch (algo) {
                    case CryptAlgo.TripleDes:
                        balgo = BaseAlgorithm.TripleDes;
                        isProfessional = false;
                        len = 16;
                        isDES = true;
                        break;
                    case CryptAlgo.TripleDesEde2Crc:
                        balgo = BaseAlgorithm.TripleDes;
                        isProfessional = true;
                        len = 16;
                        isDES = true;
                        break;
                    case CryptAlgo.TripleDesEde3Crc:
                        balgo = BaseAlgorithm.TripleDes;
                        isProfessional = true;
                        len = 24;
                        isDES = true;
                        break;
                    case CryptAlgo.Des:
                        balgo = BaseAlgorithm.Des;
                        isProfessional = false;
                        len = 8;
                        isDES = true;
                        break;
                    case CryptAlgo.DesCrc:
                        balgo = BaseAlgorithm.Des;
                        isProfessional = true;
                        len = 8;
                        isDES = true;
                        break;

                    case CryptAlgo.Aes128:
                        balgo = BaseAlgorithm.Aes;
                        isProfessional = true;
                        len = 16;
                        isDES = false;
                        break;
                    case CryptAlgo.Aes192:
                        balgo = BaseAlgorithm.Aes;
                        isProfessional = true;
                        len = 24;
                        isDES = false;
                        break;
                    case CryptAlgo.Aes256:
                        balgo = BaseAlgorithm.Aes;
                        isProfessional = true;
                        len = 32;
                        isDES = false;
                        break;
                    default:
                        throw new BasicCard.GenericCards.CardServiceException(StatusWord.swUnknownAlgorithm);
                }
                // Override default professional response with user-specified value
                isProfessional = forProfessional;
                
                // select key length for algorithm
                byte[] keyed = keydata;
                // A longer key is cut to the algorithm length; a shorter one is rejected.
                if (keyed.Length > len) {
                    byte[] hack = new byte[len];
                    Array.Copy(keyed, 0, hack, 0, len);
                    keyed = hack;
                }
                else if (keyed.Length < len) {
                    throw new BasicCard.GenericCards.CardServiceException(StatusWord.swKeyTooShort);
                }
                mcrypt = new BasicCard.Crypto.Messaging.MessageCrypt(balgo, keyed);

                // set IV for CBC
                int blockLen = mcrypt.BlockLen;
                // Each random must supply at least half a block: 4 bytes for DES (8-byte blocks)
                // and 8 bytes for AES (16-byte blocks).
                if ((RA.Length < blockLen / 2) || (RB.Length < blockLen / 2)) {
                    throw new BasicCard.GenericCards.CardServiceException(StatusWord.swLcLeError);
                }
                
                // the IV is the first quarter block of RA, half a block of RB
                // and then the second quarter block of RA.
                byte[] civ = new byte[blockLen];
                // For a 16-byte block the IV is RA[0..3], then RB[0..7], then RA[4..7]; for an
                // 8-byte block it is RA[0..1], RB[0..3], RA[2..3].
                Array.Copy(RA, 0, civ, 0, blockLen / 4);
                Array.Copy(RB, 0, civ, blockLen / 4, blockLen / 2);
                Array.Copy(RA, blockLen / 4, civ, blockLen / 4 * 3, blockLen / 4);
                
                // The IV is set once here; the MessageCrypt object keeps its own chaining state
                // across later messages.
                mcrypt.SetIV(civ, 0);
            }

            /// <summary>
            /// Called when the connection resets; the service then drops the filter and returns to
            /// plain traffic.
            /// </summary>
            public void Reset() {
                service.OnResetEncryption();
            }
            public void SetProtocol(int prot) {
                protocol = prot;
            }
            /// <summary>
            /// Returns the command unchanged while encryption is switched off, as during
            /// CmdEndEncryption.
            /// </summary>
            public BasicCard.ProcessorCards.CommandApdu EncryptCommand(BasicCard.ProcessorCards.CommandApdu cmd) {
                if (!encrypt) {
                    return cmd;
                }

                // Packing fills cryptBuffer and lenCryptBuffer, which the encryption below then
                // reads.
                if (isProfessional) {
                    PackCryptBufferProfessional(cmd);
                }
                else {
                    PackCryptBufferEnhanced(cmd);
                }
                try  {
                    // Encrypts in place, so the packed plaintext is gone once this returns.
                    mcrypt.Encrypt(cryptBuffer, 0, lenCryptBuffer);
                    BasicCard.ProcessorCards.CommandApdu result = 
                        new BasicCard.ProcessorCards.CommandApdu(cmd.CLA,cmd.INS,cmd.P1,cmd.P2);
                    result.Append(cryptBuffer, 0, lenCryptBuffer);
                
                    if (isProfessional) {
                        // Response length is a bit unpredictable in the professional
                        // mode, because we must expect some encryption and padding
                        // overhead.  Go to the length before encryption and add
                        // a full block in case the padding requires an extra block
                        // to be added to the end of the cipher.
                        
                        int rlen = cmd.LE;
                        if (cmd.IsLEDisabled) {
                            // The response length doesn't matter for Le disabled
                            rlen = mcrypt.BlockLen;
                        }
                        else if (rlen != 0) {
                            // Expected response length already set
                            rlen += mcrypt.BlockLen;
                        }
                        // With AES and an Le of 4, the new Le is 20; a disabled Le becomes 16, and
                        // an Le of 0 stays 0.
                        result.LE = rlen;
                    }
                    else {
                        // The enhanced format asks for the same number of bytes as the plain
                        // command.
                        result.LE = cmd.LE;
                    }
                    return result;
                }
                catch (Exception e) {
                    BasicCard.GenericCards.CardServiceException ex = 
                        new BasicCard.GenericCards.CardServiceException(StatusWord.swInternalError, e);
                    throw ex;
                }
            }
            public BasicCard.ProcessorCards.ResponseApdu DecryptResponse(BasicCard.ProcessorCards.ResponseApdu rsp) {
                if (!decrypt) {
                    return rsp;
                }

                // Responses with an error status are passed on unchanged, so their status words
                // reach CheckSW1SW2 in clear.
                if (BasicCardResponse.IsSW1SW2Ok(rsp.SW1SW2)) {
                    byte[] cipher = rsp.Data;
                    // Copies the ciphertext into the scratch buffer, because decryption happens in
                    // place.
                    Array.Copy(cipher, 0, cryptBuffer, 0, cipher.Length);
                    lenCryptBuffer = cipher.Length;

                    try {
                        // A good status with no data needs no decryption.
                        if (0 == lenCryptBuffer) {
                            return rsp;
                        }
                        mcrypt.Decrypt(cryptBuffer, 0, lenCryptBuffer);

                        if (isProfessional) {
                            return UnpackCryptBufferProfessional();
                        }
                        else {
                            return UnpackCryptBufferEnhanced();
                        }
                    }
                    catch (CommsException e) {
                        throw e;
                    }
                    catch (Exception e) {
                        // Any failure other than a communication error is reported as a bad DES or
                        // bad AES response, depending on the base cipher.
                        StatusWord errCode;
                        if (isDES) {
                            errCode = StatusWord.swBadDesResponse;
                        }
                        else {
                            errCode = StatusWord.swBadAesResponse;
                        }
                        BasicCard.GenericCards.CardServiceException ex =
                            new BasicCard.GenericCards.CardServiceException(errCode, e);
                            throw  ex;
                    }

                }
                else {
                    return rsp;
                }
            }
            
            /// <summary>
            /// Enhanced plaintext: CLA, INS, P1, P2, Lc, the data, then Le and two zero bytes; with
            /// Lc 4 the buffer is 5 + 4 + 3 = 12 bytes.
            /// </summary>
            void PackCryptBufferEnhanced(BasicCard.ProcessorCards.CommandApdu cmd) {
                // 5 header bytes
                lenCryptBuffer = 5 + (cmd.LC & 0xff);

                cryptBuffer[0] = cmd.CLA;
                cryptBuffer[1] = cmd.INS;
                cryptBuffer[2] = cmd.P1;
                cryptBuffer[3] = cmd.P2;
                cryptBuffer[4] = cmd.LC;
                // The data starts right after the five header bytes; lenCryptBuffer already counts
                // them.
                cmd.CopyIData(cryptBuffer, 5);

                // A disabled Le is packed as 0.
                int le = cmd.IsLEDisabled ? 0 : cmd.LE;
                cryptBuffer[lenCryptBuffer++] = (byte) le;
                cryptBuffer[lenCryptBuffer++] = (byte) 0x00;
                cryptBuffer[lenCryptBuffer++] = (byte) 0x00;
            }

            /// <summary>
            /// Professional plaintext: the data, an Le flag and Le value, zero padding, then a
            /// big-endian CRC-32 taken over the header, the Lc and data (if any) and the two Le
            /// bytes.
            /// </summary>
            void PackCryptBufferProfessional(BasicCard.ProcessorCards.CommandApdu cmd) {
                // Set up the CRC-32 calculation
                Crc32 crc = new Crc32();
                crc.Update(cmd.CLA);
                crc.Update(cmd.INS);
                crc.Update(cmd.P1);
                crc.Update(cmd.P2);

                // Build up plain text buffer
                lenCryptBuffer = cmd.LC & 0xff;
                cmd.CopyIData(cryptBuffer, 0);
                // Lc and the data enter the CRC only when there is data; the CLA, INS, P1 and P2
                // always do.
                if (lenCryptBuffer != 0) {
                    crc.Update(cmd.LC);
                    crc.Update(cryptBuffer, 0, lenCryptBuffer);
                }

                // The flag byte is 1 when an Le is present, and the length byte is then its value;
                // otherwise both bytes are 0.
                bool useLE = !(cmd.IsLEDisabled);
                int theLE = (useLE) ? 0x01 : 0x00;
                int theLELen = (useLE) ? cmd.LE : 0x00; 
                crc.Update((byte) theLE);
                crc.Update((byte) theLELen);
                cryptBuffer[lenCryptBuffer++] = (byte) theLE;
                cryptBuffer[lenCryptBuffer++] = (byte) theLELen;

                int result = crc.CRC;
                // Padding is 2 bytes for 8-byte blocks and 10 bytes for 16-byte blocks, so an
                // empty command packs to exactly one block: 0 + 2 + 2 + 4 = 8 with DES, 0 + 2 + 10
                // + 4 = 16 with AES.
                int ivlen = (8 == mcrypt.BlockLen) ? 2 : 10;
                for (int i = 0; i < ivlen; i++) {
                    cryptBuffer[lenCryptBuffer++] = (byte) 0x00;
                }
                // The CRC is written most significant byte first, which
                // UnpackCryptBufferProfessional reads back in the same order.
                cryptBuffer[lenCryptBuffer++] = (byte) ((result >> 24) & 0xff);
                cryptBuffer[lenCryptBuffer++] = (byte) ((result >> 16) & 0xff);
                cryptBuffer[lenCryptBuffer++] = (byte) ((result >> 8) & 0xff);
                cryptBuffer[lenCryptBuffer++] = (byte) ((result) & 0xff);
            }
            
            /// <summary>
            /// Plaintext must be at least 8 bytes and end in six zero bytes; the rest is handed to
            /// ResponseApdu, which in this class always takes the data followed by SW1 SW2.
            /// </summary>
            BasicCard.ProcessorCards.ResponseApdu UnpackCryptBufferEnhanced() {
                if (lenCryptBuffer < 8 ||
                    (cryptBuffer[lenCryptBuffer - 1] != 0) ||
                    (cryptBuffer[lenCryptBuffer - 2] != 0) ||
                    (cryptBuffer[lenCryptBuffer - 3] != 0) ||
                    (cryptBuffer[lenCryptBuffer - 4] != 0) ||
                    (cryptBuffer[lenCryptBuffer - 5] != 0) ||
                    (cryptBuffer[lenCryptBuffer - 6] != 0)) {
                    throw new BasicCard.GenericCards.CardServiceException(StatusWord.swBadDesResponse);
                }
                // Cutting the six zero bytes leaves the data and the status word.
                BasicCard.ProcessorCards.ResponseApdu result = new BasicCard.ProcessorCards.ResponseApdu(cryptBuffer, lenCryptBuffer - 6);
                return result;
            }

            /// <summary>
            /// Reverses the professional packing: the CRC sits in the last 4 bytes, the padding
            /// zeros right before it, and everything in front of them is the response.
            /// </summary>
            BasicCard.ProcessorCards.ResponseApdu UnpackCryptBufferProfessional() {
                int ivlen = (8 == mcrypt.BlockLen) ? 2 : 10;
                // With AES and 18 plaintext bytes, 4 response bytes are covered by the CRC, bytes
                // 4 to 13 must be zero, and bytes 14 to 17 hold the CRC.
                int lenComputeCrc = lenCryptBuffer - ivlen - 4;
                int lenActualCrc = lenCryptBuffer - 4;
                StatusWord errCode;
                // The error code follows the service's recorded algorithm: AES sizes report a bad
                // AES response, all others a bad DES response.
                if ((CryptAlgo.Aes128 == service.algo) ||
                    (CryptAlgo.Aes192 == service.algo) ||
                    (CryptAlgo.Aes256 == service.algo)) {
                    errCode = StatusWord.swBadAesResponse;
                }
                else {
                    errCode = StatusWord.swBadDesResponse;
                }
                // A plaintext shorter than padding plus CRC is rejected before any index goes
                // negative.
                if (lenComputeCrc < 0) {
                    throw new BasicCard.GenericCards.CardServiceException(errCode);
                }
                // The CRC covers only the response bytes, not the padding.
                int crc = Crc32.Calculate(cryptBuffer, 0, lenComputeCrc);
                int actualCrc =
                    ((cryptBuffer[lenActualCrc] & 0xff) << 24) +
                    ((cryptBuffer[lenActualCrc + 1] & 0xff) << 16) +
                    ((cryptBuffer[lenActualCrc + 2] & 0xff) << 8) +
                    (cryptBuffer[lenActualCrc + 3] & 0xff);
                if (actualCrc != crc) {
                    throw new BasicCard.GenericCards.CardServiceException(errCode);
                }

                // Every padding byte must be zero, a second check after the CRC.
                for (int i = lenComputeCrc; i < lenComputeCrc + ivlen; i++) {
                    if (cryptBuffer[i] != 0) {
                        throw new BasicCard.GenericCards.CardServiceException(errCode);
                    }
                }
                // The response bytes, with status word, become the decrypted ResponseApdu.
                BasicCard.ProcessorCards.ResponseApdu result = new BasicCard.ProcessorCards.ResponseApdu(cryptBuffer, lenComputeCrc);
                return result;
            }
            /// <summary>
            /// Lets CmdEndEncryption encrypt its command while taking the answer in clear, and then
            /// restore both directions.
            /// </summary>
            public void SetCryptOptions(bool encryptCommand, 
                                        bool decryptResponse) {
                encrypt = encryptCommand;
                decrypt = decryptResponse;
            }
        }
        
        /// <summary>
        /// Filter for EAX with AES: command data is encrypted and a 16-byte tag is added, responses
        /// are checked against their tag, and each tag becomes the nonce of the next message, so
        /// commands and replies must stay in strict order.
        /// </summary>
        private class CryptEax : 
            BasicCard.ProcessorCards.ICommandAndResponseCrypt
        {
            int protocol;
            
            bool encrypt = true;
            bool decrypt = true;
            byte[] cryptBuffer = new byte[300];
            BasicCard.Crypto.Messaging.Eax eax;
            AbstractBasicCardService service;

            public CryptEax(
                AbstractBasicCardService service,
                byte[] keydata, 
                CryptAlgo algo,
                byte[] RA,
                byte[] RB
                ) {
                this.service = service;
                
                BaseAlgorithm balgo;
                int len;

                switch (algo) {
                    case CryptAlgo.EaxAes128:
                        balgo = BaseAlgorithm.Aes;
                        len = 16;
                        break;
                    case CryptAlgo.EaxAes192:
                        balgo = BaseAlgorithm.Aes;
                        len = 24;
                        break;
                    case CryptAlgo.EaxAes256:
                        balgo = BaseAlgorithm.Aes;
                        len = 32;
                        break;
                    default:
                        throw new BasicCard.GenericCards.CardServiceException(StatusWord.swUnknownAlgorithm);
                }

                // Both randoms must have at least 8 bytes, because the nonce uses RA[0..7] and
                // RB[0..7].
                if ((RA.Length < 8) || (RB.Length < 8)) {
                    throw new BasicCard.GenericCards.CardServiceException(StatusWord.swLcLeError);
                }

                // select key length for algorithm
                byte[] keyed = keydata;
                if (keyed.Length > len) {
                    byte[] hack = new byte[len];
                    Array.Copy(keyed, 0, hack, 0, len);
                    keyed = hack;
                }
                else if (keyed.Length < len) {
                    throw new BasicCard.GenericCards.CardServiceException(StatusWord.swKeyTooShort);
                }
                // The key is cut or checked against the AES size just as in CryptAesDes.
                eax = new BasicCard.Crypto.Messaging.Eax(balgo, keyed);

                // The 16-byte nonce is the first 4 bytes of RA, 8 bytes of RB
                // and then the next 4 bytes of RA.
                byte[] challenge = new byte[16];
                // The 16-byte starting nonce is RA[0..3], RB[0..7], then RA[4..7].
                Array.Copy(RA, 0, challenge, 0, 4);
                Array.Copy(RB, 0, challenge, 4, 8);
                Array.Copy(RA, 4, challenge, 12, 4);
                // This first nonce is used for the first command; after that each tag replaces it.
                eax.ProvideNonce(challenge);
            }

            public void Reset() {
                service.OnResetEncryption();
            }
            public void SetProtocol(int prot) {
                protocol = prot;
            }

            /// <summary>
            /// Returns the command unchanged while encryption is switched off.
            /// </summary>
            public BasicCard.ProcessorCards.CommandApdu EncryptCommand(BasicCard.ProcessorCards.CommandApdu cmd) {
                if (!encrypt) {
                    return cmd;
                }

                BasicCard.ProcessorCards.CommandApdu result = 
                    new BasicCard.ProcessorCards.CommandApdu(cmd.CLA, cmd.INS, cmd.P1, cmd.P2);
                // The card sends a 16-byte tag with every answer, so 16 is added to the expected
                // length: disabled gives 16, 0 stays 0, and 4 gives 20.
                if (cmd.IsLEDisabled) {
                    result.LE = 16;
                }
                else if (cmd.LE == 0) {
                    result.LE = 0;
                }
                else {
                    result.LE = cmd.LE + 16;
                }
                try  {
                    // Number of plain data bytes; the ciphertext has the same length.
                    int lenCryptBuffer = cmd.LC & 0xff;
                    // The new Le as one byte, which enters the tag and, under T=0, its last byte.
                    byte len16 = (byte) (result.LE & 0xFF);

                    // Provide the header bytes first
                    eax.ProvideHeader(result.CLA);
                    eax.ProvideHeader(result.INS);
                    eax.ProvideHeader(result.P1);
                    eax.ProvideHeader(result.P2);
                    
                    // followed by the ciphertext
                    cmd.CopyIData(cryptBuffer, 0);
                    // Encrypts the data in place and feeds it into the tag computation.
                    eax.ComputeCiphertext(cryptBuffer, 0, lenCryptBuffer);
                    result.Append(cryptBuffer, 0, lenCryptBuffer);

                    // The body length as the card sees it, data plus tag: with Lc 5 this is 21.
                    lenCryptBuffer += 16;           // How long is it now?
                    
                    // Then provide the data length and the expected response length
                    eax.ProvideHeader((byte) lenCryptBuffer);
                    eax.ProvideHeader(len16);
                    // The tag covers the header, the ciphertext, the body length and the expected
                    // length.
                    byte[] tag = eax.ComputeTag();

                    // Update the nonce in preparation for the next transaction - 
                    eax.ProvideNonce(tag);

                    // For T=0 the last tag byte carries the expected length
                    if (protocol == 0) {
                        // Under T=0 the last tag byte is replaced by the expected length after the
                        // tag has become the next nonce.
                        tag[15] = len16;
                    }
                    // The body is the ciphertext followed by the 16-byte tag.
                    result.Append(tag);

                    return result;
                }
                catch (Exception e) {
                    BasicCard.GenericCards.CardServiceException ex = 
                        new BasicCard.GenericCards.CardServiceException(StatusWord.swInternalError, e);
                    throw ex;
                }
            }
            /// <summary>
            /// Returns the response unchanged while decryption is switched off.
            /// </summary>
            public BasicCard.ProcessorCards.ResponseApdu DecryptResponse(BasicCard.ProcessorCards.ResponseApdu rsp) {
                if (!decrypt) {
                    return rsp;
                }

                if (BasicCardResponse.IsSW1SW2Ok(rsp.SW1SW2)) {
                    byte[] cipher = rsp.Data;
                    Array.Copy(cipher, 0, cryptBuffer, 0, cipher.Length);
                    int lenCryptBuffer = cipher.Length;
                    // A good response must carry at least the 16-byte tag.
                    if (lenCryptBuffer < 16) {
                        throw new BasicCard.GenericCards.CardServiceException(StatusWord.swResponseTooShort);
                    }

                    try {
                        // Remove the ciphertext from the buffer and decrypt it
                        // But remember the status word first.
                        byte sw1 = (byte) rsp.SW1;
                        byte sw2 = (byte) rsp.SW2;
                        // The status word enters the tag before the ciphertext, so a changed
                        // status word fails the check.
                        eax.ProvideHeader(sw1);
                        eax.ProvideHeader(sw2);

                        // Only the bytes in front of the 16-byte tag are ciphertext; they are
                        // decrypted in place.
                        lenCryptBuffer -= 16;
                        eax.ComputePlaintext(cryptBuffer, 0, lenCryptBuffer);

                        // Compare the computed tag to the received one
                        byte[] tag = eax.ComputeTag();
                        // The received tag sits right after the ciphertext in cryptBuffer and must
                        // match the computed one.
                        if (!BasicCard.Crypto.Messaging.Eax.CompareTag(tag, cryptBuffer, lenCryptBuffer, 16)) {
                            throw new BasicCard.GenericCards.CardServiceException(StatusWord.swBadAesResponse);
                        }

                        // Update the nonce in preparation for the next transaction - 
                        // for this to work, the nonce must match - we need to know
                        // if someone added an extra response inadvertently.
                        eax.ProvideNonce(tag);

                        // Wrap up the resultant Response APDU
                        cryptBuffer[lenCryptBuffer++] = sw1;
                        // The status word is appended after the plaintext, the layout ResponseApdu
                        // takes.
                        cryptBuffer[lenCryptBuffer++] = sw2;
                        BasicCard.ProcessorCards.ResponseApdu result = 
                            new BasicCard.ProcessorCards.ResponseApdu(cryptBuffer, lenCryptBuffer);
                        return result;
                    }
                    catch (CommsException e) {
                        throw e;
                    }
                    catch (Exception e) {
                        BasicCard.GenericCards.CardServiceException ex =
                            new BasicCard.GenericCards.CardServiceException(StatusWord.swInternalError, e);
                            throw  ex;
                    }
                }
                else {
                    return rsp;
                }
            }
            public void SetCryptOptions(bool encryptCommand, 
                                        bool decryptResponse) {
                encrypt = encryptCommand;
                decrypt = decryptResponse;
            }
        }
        
        /// <summary>
        /// Filter for OMAC with AES: data travels in clear with a 16-byte authentication code added
        /// to each command and checked on each response; no randoms are used, and the code does not
        /// chain between messages.
        /// </summary>
        private class CryptOmac : 
            BasicCard.ProcessorCards.ICommandAndResponseCrypt
        {
            int protocol;
            
            bool encrypt = true;
            bool decrypt = true;
            byte[] cryptBuffer = new byte[300];
            BasicCard.Crypto.Messaging.OmacFactory.Omac1 omac;
            AbstractBasicCardService service;

            public CryptOmac(AbstractBasicCardService service, byte[] keydata, CryptAlgo algo) {
                this.service = service;
                
                BaseAlgorithm balgo;
                int len;
                
                switch (algo) {
                    case CryptAlgo.OmacAes128:
                        balgo = BaseAlgorithm.Aes;
                        len = 16;
                        break;
                    case CryptAlgo.OmacAes192:
                        balgo = BaseAlgorithm.Aes;
                        len = 24;
                        break;
                    case CryptAlgo.OmacAes256:
                        balgo = BaseAlgorithm.Aes;
                        len = 32;
                        break;
                    default:
                        throw new BasicCard.GenericCards.CardServiceException(StatusWord.swUnknownAlgorithm);
                }

                // select key length for algorithm
                byte[] keyed = keydata;
                if (keyed.Length > len) {
                    byte[] hack = new byte[len];
                    Array.Copy(keyed, 0, hack, 0, len);
                    keyed = hack;
                }
                else if (keyed.Length < len) {
                    throw new BasicCard.GenericCards.CardServiceException(StatusWord.swKeyTooShort);
                }

                BasicCard.Crypto.Messaging.OmacFactory factory = 
                    new BasicCard.Crypto.Messaging.OmacFactory(balgo, keyed);
                // One OMAC object is reused; each message starts it again with Start.
                omac = factory.CreateOmac1();
            }

            public void Reset() {
                service.OnResetEncryption();
            }
            public void SetProtocol(int prot) {
                protocol = prot;
            }

            /// <summary>
            /// Returns the command unchanged while encryption is switched off.
            /// </summary>
            public BasicCard.ProcessorCards.CommandApdu EncryptCommand(BasicCard.ProcessorCards.CommandApdu cmd) {
                if (!encrypt) {
                    return cmd;
                }

                // The clone keeps the command's data in clear, and the code is appended after it.
                BasicCard.ProcessorCards.CommandApdu result = 
                    (BasicCard.ProcessorCards.CommandApdu) cmd.Clone();
                // As in the EAX filter, 16 is added to a nonzero expected length so the reply has
                // room for the code.
                if (cmd.IsLEDisabled) {
                    result.LE = 16;
                }
                else if (cmd.LE == 0) {
                    result.LE = 0;
                }
                else {
                    result.LE = cmd.LE + 16;
                }
                try  {
                    // Body length as the card sees it, data plus 16 code bytes: with Lc 5 this is
                    // 21.
                    int lenCryptBuffer = (cmd.LC & 0xff);
                    lenCryptBuffer += 16;
                    byte len16 = (byte) (result.LE & 0xFF);

                    // Set up the OMAC header
                    omac.Start();
                    // The code covers CLA, INS, P1, P2, the body length, the data and the expected
                    // length, in that order.
                    omac.Append(result.CLA);
                    omac.Append(result.INS);
                    omac.Append(result.P1);
                    omac.Append(result.P2);
                    omac.Append((byte) lenCryptBuffer);

                    // Build up plain text message
                    cmd.CopyIData(cryptBuffer, 0);
                    // Only the data bytes enter the code, which is why the 16 code bytes are
                    // subtracted again.
                    omac.Append(cryptBuffer, 0, lenCryptBuffer - 16);
                    omac.Append(len16);

                    // Compute authentication code
                    byte[] code = omac.End();

                    // For T=0 the last code byte carries the expected length
                    if (protocol == 0) {
                        // Under T=0 the last code byte is replaced by the expected length once the
                        // code is computed.
                        code[15] = len16;
                    }
                    // The code is appended to the clear data and becomes the last 16 bytes of the
                    // body.
                    result.Append(code);

                    return result;
                }
                catch (Exception e) {
                    BasicCard.GenericCards.CardServiceException ex = 
                        new BasicCard.GenericCards.CardServiceException(StatusWord.swInternalError, e);
                    throw ex;
                }
            }
            /// <summary>
            /// Returns the response unchanged while decryption is switched off.
            /// </summary>
            public BasicCard.ProcessorCards.ResponseApdu DecryptResponse(BasicCard.ProcessorCards.ResponseApdu rsp) {
                if (!decrypt) {
                    return rsp;
                }

                if (BasicCardResponse.IsSW1SW2Ok(rsp.SW1SW2)) {
                    byte[] data = rsp.Data;
                    int lenCryptBuffer = data.Length;
                    // A good response must carry at least the 16-byte code.
                    if (lenCryptBuffer < 16) {
                        throw new BasicCard.GenericCards.CardServiceException(StatusWord.swResponseTooShort);
                    }

                    try {
                        // With 20 data bytes, the first 4 are the response and the last 16 are the
                        // code.
                        lenCryptBuffer -= 16;
                        byte sw1 = (byte) rsp.SW1;
                        byte sw2 = (byte) rsp.SW2;
                        // The response code covers the clear data followed by SW1 and SW2.
                        omac.Start();
                        omac.Append(data, 0, lenCryptBuffer);
                        omac.Append(sw1);
                        omac.Append(sw2);
                        byte[] code = omac.End();

                        // The received code sits right after the data and must match, otherwise
                        // the response is rejected as a bad AES response.
                        if (!BasicCard.Crypto.Messaging.OmacFactory.CompareOmac(code, data, lenCryptBuffer, 16)) {
                            throw new BasicCard.GenericCards.CardServiceException(StatusWord.swBadAesResponse);
                        }

                        // Wrap up the resultant Response APDU
                        Array.Copy(data, 0, cryptBuffer, 0, lenCryptBuffer);
                        // The clear data plus the status word are rebuilt in the scratch buffer,
                        // the layout ResponseApdu takes.
                        cryptBuffer[lenCryptBuffer++] = sw1;
                        cryptBuffer[lenCryptBuffer++] = sw2;
                        BasicCard.ProcessorCards.ResponseApdu result = 
                            new BasicCard.ProcessorCards.ResponseApdu(cryptBuffer, lenCryptBuffer);
                        return result;
                    }
                    catch (CommsException e) {
                        throw e;
                    }
                    catch (Exception e) {
                        BasicCard.GenericCards.CardServiceException ex =
                            new BasicCard.GenericCards.CardServiceException(StatusWord.swInternalError, e);
                            throw  ex;
                    }
                }
                else {
                    return rsp;
                }
            }
            /// <summary>
            /// Lets CmdEndEncryption authenticate its command while taking the answer unchecked.
            /// </summary>
            public void SetCryptOptions(bool encryptCommand, 
                                        bool decryptResponse) {
                encrypt = encryptCommand;
                decrypt = decryptResponse;
            }
        }
    }
}
