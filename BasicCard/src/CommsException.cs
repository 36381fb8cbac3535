/*
 * Defines an exception that carries a 16-bit card status word (SW1 in the high byte, SW2 in the
 * low byte), derives the exception's HResult from it, and turns status words and p-code error
 * codes into readable names. Every constructor except the serialization one stores the status
 * first and then calls SetupHresultFromStatusWord. When only text is given, the stored status is
 * swOther. GetErrorName supplies the message text for the status-based constructors, while
 * GetSW1SW2, GetSW1 and GetSW2 pack and unpack the two bytes. GetObjectData and the serialization
 * constructor carry the status through serialization under one shared key.
 */
using System;
using System.Runtime.Serialization;

namespace BasicCard {

    [Serializable, CLSCompliant(true)]
    public class CommsException : SystemException {

        //--------------------------------------------------------------------

        StatusWord sw1sw2;                  // SW1 * 256 + SW2

        /// <summary>
        /// Builds HResult from the stored status. The top bit, which marks an HRESULT as a failure,
        /// is set unless the status is in a warning family. The fixed 0x00040000 is then ORed in,
        /// and the status word is ORed into the low bits. Example: status 0x6A82 outside the two
        /// warning families gives 0x80000000 | 0x00040000 | 0x6A82 = 0x80046A82, which is stored as
        /// a negative int.
        /// </summary>
        void SetupHresultFromStatusWord() {
            UInt32 hr = 0;
            // Despite its name, this is the whole status with its low byte cleared (0x6A82 becomes
            // 0x6A00), so it is compared against family values rather than against a raw SW1 byte.
            StatusWord sw1 = sw1sw2 & (StatusWord)0xFF00;
            
            // A success status returns before anything is assigned, so HResult keeps whatever
            // value the base class set.
            if (sw1sw2 == StatusWord.swCommandOK)
                return;

            // Only the swLeWarning and swLaWarning families keep the top bit clear; every other
            // family, swPCodeError included, is treated as a failure.
            switch (sw1) {
                case StatusWord.swLeWarning:
                case StatusWord.swLaWarning:
                    break;
                default:
                    // these are regarded as serious erros
                    hr |= 0x80000000;
                    break;
            }

            hr |= 0x00000000 | 0x00040000 | (uint)sw1sw2;

            // unchecked is needed because values with the top bit set exceed int.MaxValue; the
            // cast keeps the bit pattern and yields a negative HResult.
            HResult = unchecked((int)hr);
        }

        /// <summary>
        /// Text-only form: the status is set to swOther so that SW1, SW2 and HResult still have a
        /// value, and the message gets the CommsException: prefix.
        /// </summary>
        public CommsException(string msg) : base("CommsException: " + msg) {
            sw1sw2 = StatusWord.swOther;
            SetupHresultFromStatusWord();
        }

        /// <summary>
        /// The message is the readable name from GetErrorName, so a swCommandOK status gives the
        /// message CommsException: swCommandOK.
        /// </summary>
        public CommsException(StatusWord sw1sw2) :
            base("CommsException: " + GetErrorName(sw1sw2)) {
            this.sw1sw2 = sw1sw2;
            SetupHresultFromStatusWord();
        }

        public CommsException(StatusWord sw1sw2, Exception innerException) :
            base("CommsException: " + GetErrorName(sw1sw2), innerException) {
            this.sw1sw2 = sw1sw2;
            SetupHresultFromStatusWord();
        }

        /// <summary>
        /// As in the text-only form, the status is swOther; the inner exception is passed to the
        /// base class.
        /// </summary>
        public CommsException(string message, Exception innerException) :
            base("CommsException: " + message, innerException) {
            sw1sw2 = StatusWord.swOther;
            SetupHresultFromStatusWord();
        }

        /// <summary>
        /// Packs the two bytes with GetSW1SW2 (sw1 0x6A and sw2 0x82 give 0x6A82) and then runs the
        /// status constructor, so the message and HResult both follow from that value.
        /// </summary>
        public CommsException(byte sw1, byte sw2) :
            this(GetSW1SW2(sw1, sw2)) {}

        /// <summary>
        /// The protected forms take the full message and add no prefix, so derived exceptions can
        /// choose their own prefix while the status and HResult are still recorded.
        /// </summary>
        protected CommsException (StatusWord sw1sw2, string message) :
            base(message) {
            this.sw1sw2 = sw1sw2;
            SetupHresultFromStatusWord();
        }

        protected CommsException(StatusWord sw1sw2, 
            string message, Exception innerException) : 
            base(message, innerException) {
            this.sw1sw2 = sw1sw2;
            SetupHresultFromStatusWord();
        }

        /// <summary>
        /// Restores the status from the key written by GetObjectData, and the int cast must stay in
        /// step with it. The base constructor restores the message and HResult, so
        /// SetupHresultFromStatusWord is not run again.
        /// </summary>
        public CommsException(SerializationInfo info, StreamingContext context) :
            base(info, context) {
            sw1sw2 = (StatusWord)info.GetInt32("CE_sw1sw2");
        }

        public byte SW1 {
            // Derived from the stored status on each read; the byte is not kept separately.
            get { return GetSW1(sw1sw2); }
        }

        public byte SW2 {
            get { return GetSW2(sw1sw2); }
        }

        public StatusWord SW1SW2 {
            get { return sw1sw2; }
        }

        public static byte GetSW1(StatusWord status) {
            // Shifts the high byte down and masks it: 0x6A82 gives 0x6A.
            return (byte)(((int)status >> 8) & 0xFF);
        }

        public static byte GetSW2(StatusWord status) {
            // Keeps only the low byte: 0x6A82 gives 0x82.
            return (byte)((int)status & 0xFF);
        }

        /// <summary>
        /// Inverse of GetSW1 and GetSW2: 0x6A shifted left by 8 is 0x6A00, and adding 0x82 gives
        /// 0x6A82. Both inputs are bytes, so the result never exceeds 0xFFFF.
        /// </summary>
        public static StatusWord GetSW1SW2(byte sw1, byte sw2) {
            int result;
            result = sw1;
            result <<= 8;
            result += sw2;
            return (StatusWord)result;
        }

        /// <summary>
        /// Maps each listed p-code error to its identifier text. Any value not listed, including a
        /// code taken from an arbitrary SW2 byte, yields pcUnknown instead of failing.
        /// </summary>
        public static string GetPCodeErrorName(PCodeError errcode) {
            switch ((PCodeError)errcode) {
                case PCodeError.pcStackOverflow:
                    return "pcStackOverflow";
                case PCodeError.pcDivideByZero:
                    return "pcDivideByZero";
                case PCodeError.pcNotImplemented:
                    return "pcNotImplemented";
                case PCodeError.pcBadRamHeap:
                    return "pcBadRamHeap";
                case PCodeError.pcBadEepromHeap:
                    return "pcBadEepromHeap";
                case PCodeError.pcReturnWithoutGoSub:
                    return "pcReturnWithoutGoSub";
                case PCodeError.pcBadSubscript:
                    return "pcBadSubscript";
                case PCodeError.pcBadBounds:
                    return "pcBadBounds";
                case PCodeError.pcInvalidReal:
                    return "pcInvalidReal";
                case PCodeError.pcOverflow:
                    return "pcOverflow";
                case PCodeError.pcNegativeSqrt:
                    return "pcNegativeSqrt";
                case PCodeError.pcDimensionError:
                    return "pcDimensionError";
                case PCodeError.pcBadStringCall:
                    return "pcBadStringCall";
                case PCodeError.pcOutOfMemory:
                    return "pcOutOfMemory";
                case PCodeError.pcArrayNotDynamic:
                    return "pcArrayNotDynamic";
                case PCodeError.pcArrayTooBig:
                    return "pcArrayTooBig";
                case PCodeError.pcDeletedArray:
                    return "pcDeletedArray";
                case PCodeError.pcPCodeDisabled:
                    return "pcPCodeDisabled";
                case PCodeError.pcBadSystemCall:
                    return "pcBadSystemCall";
                case PCodeError.pcBadKey:
                    return "pcBadKey";
		        case PCodeError.pcBadLibraryCall:
			        return "pcBadLibraryCall";
		        case PCodeError.pcStackUnderflow:
			        return "pcStackUnderflow";
                case PCodeError.pcInvalidAddress:
                    return "pcInvalidAddress";
                default:                                    // unknown
                    return "pcUnknown";
            }
        }

        /// <summary>
        /// Names a status in three steps. First it looks for an exact match on the whole value, so
        /// a named status wins over its family. Next it checks the warning and p-code families,
        /// named from the high byte with SW2 as the argument. Otherwise it returns the raw value in
        /// hex.
        /// </summary>
        public static string GetErrorName(StatusWord status) {
            byte sw2;

            switch ((StatusWord)status) {
                case StatusWord.swRetriesRemaining:
                    return "swRetriesRemaining";
                case StatusWord.swEepromWriteError:
                    return "swEepromWriteError";
                case StatusWord.swBadEepromHeap:
                    return "swBadEepromHeap";
                case StatusWord.swBadFileChain:
                    return "swBadFileChain";
                case StatusWord.swKeyNotFound:
                    return "swKeyNotFound";
                case StatusWord.swPolyNotFound:
                    return "swPolyNotFound";
                case StatusWord.swKeyTooShort:
                    return "swKeyTooShort";
                case StatusWord.swKeyDisabled:
                    return "swKeyDisabled";
                case StatusWord.swUnknownAlgorithm:
                    return "swUnknownAlgorithm";
                case StatusWord.swAlreadyEncrypting:
                    return "swAlreadyEncrypting";
                case StatusWord.swNotEncrypting:
                    return "swNotEncrypting";
                case StatusWord.swBadCommandCRC:
                    return "swBadCommandCRC";
                case StatusWord.swDesCheckError:
                    return "swDesCheckError";
                case StatusWord.swCoprocessorError:
                    return "swCoprocessorError";
                case StatusWord.swAesCheckError:
                    return "swAesCheckError";
                case StatusWord.swBadSignature:
                    return "swBadSignature";
                case StatusWord.swBadAuthenticate:
                    return "swBadAuthenticate";
                case StatusWord.swLcLeError:
                    return "swLcLeError";
                case StatusWord.swCommandTooLong:
                    return "swCommandTooLong";
                case StatusWord.swResponseTooLong:
                    return "swResponseTooLong";
                case StatusWord.swInvalidState:
                    return "swInvalidState";
                case StatusWord.swCardUnconfigured:
                    return "swCardUnconfigured";
                case StatusWord.swNewStateError:
                    return "swNewStateError";
                case StatusWord.swP1P2Error:
                    return "swP1P2Error";
                case StatusWord.swOutsideEeprom:
                    return "swOutsideEeprom";
                case StatusWord.swDataNotFound:
                    return "swDataNotFound";
                case StatusWord.swINSNotFound:
                    return "swINSNotFound";
                case StatusWord.swCommandOK:
                    return "swCommandOK";
                case StatusWord.swCLANotFound:
                    return "swCLANotFound";
                case StatusWord.swInternalError:
                    return "swInternalError";
                case StatusWord.swReservedINS:
                    return "swReservedINS";
                case StatusWord.swReservedCLA:
                    return "swReservedCLA";
                case StatusWord.swNoCardReader:
                    return "swNoCardReader";
                case StatusWord.swCardReaderError:
                    return "swCardReaderError";
                case StatusWord.swNoCardInReader:
                    return "swNoCardInReader";
                case StatusWord.swCardPulled:
                    return "swCardPulled";
                case StatusWord.swT1Error:
                    return "swT1Error";
                case StatusWord.swCardError:
                    return "swCardError";
                case StatusWord.swCardNotReset:
                    return "swCardNotReset";
                case StatusWord.swKeyNotLoaded:
                    return "swKeyNotLoaded";
                case StatusWord.swCardTimedOut:
                    return "swCardTimedOut";
                case StatusWord.swCardTimedOutT0:
                    return "swCardTimedOutT0";
                case StatusWord.swTermOutOfMemory:
                    return "swTermOutOfMemory";
                case StatusWord.swBadDesResponse:
                    return "swBadDesResponse";
                case StatusWord.swNoPcscDriver:
                    return "swNoPcscDriver";
                case StatusWord.swPcscReaderBusy:
                    return "swPcscReaderBusy";
                case StatusWord.swPcscError:
                    return "swPcscError";
                case StatusWord.swComPortBusy:
                    return "swComPortBusy";
                case StatusWord.swBadATR:
                    return "swBadATR";
                case StatusWord.swT0Error:
                    return "swT0Error";
                case StatusWord.swPTSError:
                    return "swPTSError";
                case StatusWord.swDataOverrun:
                    return "swDataOverrun";
                case StatusWord.swBadAesResponse:
                    return "swBadAesResponse";
                case StatusWord.swResponseTooShort:
                    return "swResponseTooShort";
                case StatusWord.swUnexpectedResponse:
                    return "swUnexpectedResponse";
                case StatusWord.swAlreadyLocked:
                    return "swAlreadyLocked";
                case StatusWord.swInvalidConnection:
                    return "swInvalidConnection";
                case StatusWord.swReaderLocked:
                    return "swReaderLocked";
                case StatusWord.swNotSupported:
                    return "swNotSupported";
                case StatusWord.swBadComponentName:
                    return "swBadComponentName";
                case StatusWord.swComponentNotFound:
                    return "swComponentNotFound";
                case StatusWord.swAccessDenied:
                    return "swAccessDenied";
                case StatusWord.swComponentAlreadyExists:
                    return "swComponentAlreadyExists";
                case StatusWord.swBadComponentChain:
                    return "swBadComponentChain";
                case StatusWord.swNameTooLong:
                    return "swNameTooLong";
                case StatusWord.swOutOfMemory:
                    return "swOutOfMemory";
                case StatusWord.swInvalidACR:
                    return "swInvalidACR";
                case StatusWord.swBadComponentType:
                    return "swBadComponentType";
                case StatusWord.swKeyUsage:
                    return "swKeyUsage";
                case StatusWord.swKeyAlgorithm:
                    return "swKeyAlgorithm";
                case StatusWord.swTooManyTempFlags:
                    return "swTooManyTempFlags";
                case StatusWord.swExecutableAcrDenied:
                    return "swExecutableAcrDenied";
                case StatusWord.swApplicationNotFound:
                    return "swApplicationNotFound";
                case StatusWord.swACRDepth:
                    return "swACRDepth";
                case StatusWord.swBadComponentAttr:
                    return "swBadComponentAttr";
                case StatusWord.swBadComponentData:
                    return "swBadComponentData";
                case StatusWord.swBadAppFile:
                    return "swBadAppFile";
                case StatusWord.swLoadSequenceActive:
                    return "swLoadSequenceActive";
                case StatusWord.swLoadSequenceNotActive:
                    return "swLoadSequenceNotActive";
                case StatusWord.swLoadSequencePhase:
                    return "swLoadSequencePhase";
                case StatusWord.swBadEaxTag:
                    return "swBadEaxTag";
                case StatusWord.swSecureTransportActive:
                    return "swSecureTransportActive";
                case StatusWord.swSecureTransportInactive:
                    return "swSecureTransportInactive";
                case StatusWord.swComponentReferenced:
                    return "swComponentReferenced";
                case StatusWord.swFileNotContiguous:
                    return "swFileNotContiguous";
                case StatusWord.swAppFileOpen:
                    return "swAppFileOpen";
                case StatusWord.swOther:
                    return "swOther";
                default:                                            // remaining cases
                    break;
            }

            // SW2 is needed only by the family cases below, which include it in the returned name.
            sw2 = GetSW2(status);

            switch (status & (StatusWord)0xFF00) {
                case StatusWord.swLeWarning:
                    // SW2 is formatted in decimal, so an SW2 of 0x10 gives swLeWarning(16).
                    return string.Format("swLeWarning({0})", sw2);
                case StatusWord.swLaWarning:
                    return string.Format("swLaWarning({0})", sw2);
                case StatusWord.swPCodeError:
                    // SW2 is read as a p-code error number and named through GetPCodeErrorName, so
                    // an unlisted code gives swPCodeError(pcUnknown).
                    return string.Format("swPCodeError({0})",
                        GetPCodeErrorName((PCodeError)sw2));
                default:                                           // most cases
                    // The X format on an enum prints its underlying value in hexadecimal, with no
                    // 0x prefix and padded with leading zeros to the width of the underlying type.
                    return string.Format("{0}",
                        ((StatusWord)status).ToString("X"));
            }
        }

        public void Dump(System.IO.TextWriter writer) {
            // Writes Exception.ToString(), which includes the type, the message, any inner
            // exception and the stack trace.
            writer.WriteLine(ToString());
        }

        public void Dump() {
            // Writes to the standard error stream by default.
            Dump(Console.Error);
        }

        // called when an exception is serialized

        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            // Writes the base data first, then the status as an int under CE_sw1sw2, which is the
            // key the serialization constructor reads back.
            base.GetObjectData(info, context);
            info.AddValue("CE_sw1sw2", (int)sw1sw2);
        }
    }
}
