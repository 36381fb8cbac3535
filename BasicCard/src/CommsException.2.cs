/*
 * Wraps a card or reader status word (SW1 in the high byte, SW2 in the low byte) in an exception,
 * so a failed exchange can be thrown with a readable message and an HResult derived from the
 * status. Each constructor that takes a status stores it and then calls
 * SetupHresultFromStatusWord, which reads the stored field. The message text is built through
 * GetErrorName before the constructor body runs. Static helpers split and join the two status
 * bytes and turn status words and p-code error codes into names. The protected constructors let
 * subclasses supply their own message prefix.
 */
using System;
using System.IO;
using BasicCard.GenericCards;

namespace BasicCard
{
    [Serializable]
	[CLSCompliant(true)]
	public class CommsException : SystemException
	{
        /// <summary>
        /// Keeps only the SW1 byte of a status word, so 0x6A81 masked gives 0x6A00; GetErrorName
        /// and SetupHresultFromStatusWord use it to match a whole class of statuses whose SW2
        /// varies.
        /// </summary>
        private const StatusWord Sw1Mask = (StatusWord)0xFF00;

        /// <summary>
        /// Defaults to swOther, so the message-only constructor, which never assigns this field,
        /// still has a status to report through SW1SW2 and to encode into HResult. The initializer
        /// runs before any constructor body, so the field is set wherever it is read.
        /// </summary>
        StatusWord sw1sw2 = StatusWord.swOther;

        /// <summary>
        /// Packs the stored status word into HResult: bit 31 is set except for the two warning
        /// classes, 4 goes into the facility field (bits 16 to 26), and the status fills the low 16
        /// bits. It must run after sw1sw2 is assigned, because it reads the field rather than a
        /// parameter.
        /// </summary>
        void SetupHresultFromStatusWord()
        {
            uint hr = 0;


            StatusWord sw1 = sw1sw2 & Sw1Mask;

            // For a successful status the method returns before assigning, leaving HResult as the
            // base constructor set it.
            if (sw1sw2 == StatusWord.swCommandOK)
                return;

            switch (sw1)
            {
                case StatusWord.swLeWarning:
                case StatusWord.swLaWarning:
                    break;

                default:
                    // Any status outside the Le and La warning classes counts as a failure, so the
                    // severity bit is set and the resulting int HResult is negative.
                    hr |= (uint)1 << 31;
                    break;
            }

            // 0x040000 shifted down by 16 bits is 4, the value placed in the facility field.
            hr |= 0x040000;
            // Worked example: an error status 0x6A81 that reaches the default branch gives
            // 0x80000000 | 0x00040000 | 0x6A81 = 0x80046A81, while a status in a warning class
            // keeps bit 31 clear and gives 0x0004 followed by its four status digits.
            hr |= (uint)sw1sw2;

            // In the default unchecked context the cast keeps the bit pattern, so a set severity
            // bit appears as a negative number.
            HResult = (int)hr;
        }

        /// <summary>
        /// Only the message is given, so the status stays swOther and the HResult is derived from
        /// swOther.
        /// </summary>
        public CommsException(string msg) : base("CommsException: " + msg)
        {
            SetupHresultFromStatusWord();
        }

        public CommsException(StatusWord sw1sw2) :
            base("CommsException: " + GetErrorName(sw1sw2))
        {
            // The field is assigned before SetupHresultFromStatusWord because that method reads
            // the field; swapping the two lines would encode swOther instead of the given status.
            this.sw1sw2 = sw1sw2;
            SetupHresultFromStatusWord();
        }

        public CommsException(StatusWord sw1sw2, Exception innerException) :
            base("CommsException: " + GetErrorName(sw1sw2), innerException)
        {
            this.sw1sw2 = sw1sw2;
            SetupHresultFromStatusWord();
        }

        /// <summary>
        /// Joins the two bytes with GetSW1SW2 and chains to the status-word constructor, so SW1
        /// 0x6A and SW2 0x81 become 0x6A81 and produce the same message and HResult as passing that
        /// status directly.
        /// </summary>
        public CommsException(byte sw1, byte sw2) : this(GetSW1SW2(sw1, sw2))
        {
        }

        /// <summary>
        /// Lets a subclass supply the whole message, so no "CommsException: " prefix is added; the
        /// status and HResult are handled exactly as in the public constructors.
        /// </summary>
        protected CommsException(StatusWord sw1sw2, string message) :
            base(message)
        {
            this.sw1sw2 = sw1sw2;
            SetupHresultFromStatusWord();
        }

        protected CommsException(StatusWord sw1sw2, string message, Exception inner) :
            base(message, inner)
        {
            this.sw1sw2 = sw1sw2;
            SetupHresultFromStatusWord();
        }

		/// <summary>
		/// Recomputed from the stored status word on each read; SW1 is its high byte and SW2 its
		/// low byte.
		/// </summary>
		public byte SW1
		{
			get
			{
				return GetSW1(sw1sw2);
			}
		}

		public byte SW2
		{
			get
			{
				return GetSW2(sw1sw2);
			}
		}

        public StatusWord SW1SW2
        {
            get
            {
                return sw1sw2;
            }
        }

        /// <summary>
        /// Takes bits 8 to 15 of the status, so 0x6A81 returns 0x6A; the mask drops any bits above
        /// 15.
        /// </summary>
        public static byte GetSW1(StatusWord status)
        {
            return (byte)(((int)status >> 8) & 0xFF);
        }

        /// <summary>
        /// Keeps the low eight bits, so 0x6A81 returns 0x81.
        /// </summary>
        public static byte GetSW2(StatusWord status)
        {
            return (byte)((int)status & 0xFF);
        }

		/// <summary>
		/// Inverse of GetSW1 and GetSW2: sw1 is shifted into the high byte and sw2 is added into
		/// the low byte. Because sw2 is at most 0xFF the addition never carries into SW1, so 0x6A
		/// and 0x81 give 0x6A81. The cast happens even when no StatusWord member has that value.
		/// </summary>
		public static StatusWord GetSW1SW2(byte sw1, byte sw2)
		{
            int sw = sw1;
            sw <<= 8;
            sw += sw2;

			return (StatusWord)sw;
		}

		/// <summary>
		/// Maps each listed p-code error to its member name as a string, and any other value
		/// returns "pcUnknown" rather than throwing. GetErrorName calls it with the SW2 byte of a
		/// swPCodeError status.
		/// </summary>
		public static string GetPCodeErrorName(PCodeError errcode)
		{
            switch (errcode)
            {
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

                default:
                    return "pcUnknown";
            }
		}

		/// <summary>
		/// Builds the text used in exception messages. Exact status words are checked first, so a
		/// specific named status wins over the SW1 class matching further down. The method looks at
		/// SW1 alone only when no exact case applies.
		/// </summary>
		public static string GetErrorName(StatusWord status)
		{
            switch (status)
            {
                case StatusWord.swCommandOK:
                    return "swCommandOK";

                case StatusWord.swOther:
                    return "swOther";

                // warnings

                case StatusWord.swRetriesRemaining:
                    return "swRetriesRemaining";

                // execution errors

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

                // communication protocol errors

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

                case StatusWord.swPolyNotLoaded:
                    return "swPolyNotLoaded";

                case StatusWord.swBadResponseCRC:
                    return "swBadResponseCRC";

                case StatusWord.swCardTimedOut:
                    return "swCardTimedOut";

                case StatusWord.swTermOutOfMemory:
                    return "swTermOutOfMemory";

                case StatusWord.swBadDesResponse:
                    return "swBadDesResponse";

                case StatusWord.swInvalidComPort:
                    return "swInvalidComPort";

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

                case StatusWord.swTlsAlert:
                    return "swTlsAlert";

                case StatusWord.swTlsError:
                    return "swTlsError";

                case StatusWord.swPTSError:
                    return "swPTSError";

                case StatusWord.swDataOverrun:
                    return "swDataOverrun";

                case StatusWord.swBadAesResponse:
                    return "swBadAesResponse";

                case StatusWord.swCommandTooShort:
                    return "swCommandTooShort";

                case StatusWord.swCommandFormat:
                    return "swCommandFormat";

                case StatusWord.swResponseTooShort:
                    return "swResponseTooShort";

                case StatusWord.swUnexpectedResponse:
                    return "swUnexpectedResponse";

                case StatusWord.swInvalidSetState:
                    return "swInvalidSetState";

                case StatusWord.swTerminalProgramRunning:
                    return "swTerminalProgramRunning";

                case StatusWord.swInvalidConnection:
                    return "swInvalidConnection";

                case StatusWord.swReaderLocked:
                    return "swReaderLocked";

                case StatusWord.swNotSupported:
                    return "swNotSupported";

                case StatusWord.swAlreadyLocked:
                    return "swAlreadyLocked";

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


                // internal errors 

                case StatusWord.swP1P2Error:
                    return "swP1P2Error";

                case StatusWord.swOutsideEeprom:
                    return "swOutsideEeprom";

                // 6800 - 6F00

                case StatusWord.swDataNotFound:
                    return "swDataNotFound";

                // 6D00 - 6DFF

                case StatusWord.swINSNotFound:
                    return "swINSNotFound";

                case StatusWord.swCLANotFound:
                    return "swCLANotFound";

                case StatusWord.swInternalError:
                    return "swInternalError";

                case StatusWord.swReservedINS:
                    return "swReservedINS";

                case StatusWord.swReservedCLA:
                    return "swReservedCLA";
            }

            // non-generic status words?

            byte sw2 = GetSW2(status);

            // For the three classes whose SW2 carries a value, the SW1 byte picks the class and
            // SW2 is shown in the name. A Le warning with SW2 0x10 gives "swLeWarning(16)",
            // because a byte formats in decimal.
            switch (status & Sw1Mask)
            {
                case StatusWord.swLeWarning:
                    return String.Format("swLeWarning({0})", sw2);

                case StatusWord.swLaWarning:
                    return String.Format("swLaWarning({0})", sw2);

                case StatusWord.swPCodeError:
                    // SW2 is read as a p-code error number, so the text looks like
                    // "swPCodeError(pcDivideByZero)", or "swPCodeError(pcUnknown)" for an unlisted
                    // code.
                    return String.Format("swPCodeError({0})", GetPCodeErrorName((PCodeError)sw2));
            }

            // Any status still unmatched comes back as its value in hexadecimal, so every status
            // yields some name.
            return String.Format("{0}", status.ToString("X"));
		}

        /// <summary>
        /// Writes ToString(), which for an exception includes the type name, the message and any
        /// stack trace, followed by a line break.
        /// </summary>
        public void Dump(TextWriter writer)
        {
            writer.WriteLine(ToString());
        }

        public void Dump()
        {
			// Sends the same text to the standard error stream.
			Dump(Console.Error);
        }
 	}
}
