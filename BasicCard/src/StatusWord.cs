/*
 * Names two-byte status words: the codes a card returns, the codes this library makes up for
 * reader, driver, transport and lock failures, the component codes, and a block of P-code errors
 * derived from PCodeError. The values are grouped by kind, not sorted, and the library's own codes
 * mostly sit in the 0x67xx range next to swLcLeError. swOther is -1, outside any real two-byte
 * word.
 */
namespace BasicCard
{
	using System;
	
	// This enum defines all of the status words that can be 
	// returned by a basic card. It also defines values used internally
	// within this library.
	/// <summary>
	/// Definition of <see cref="StatusWord" />
	/// </summary>
	[CLSCompliant(true)]
	public enum StatusWord
	{  
	  /// <summary>
	  /// These two are base values with a zero low byte. Under ISO 7816-4 the card puts a byte
	  /// count in the low byte, so a raw word such as 0x6110 only matches swLeWarning after masking
	  /// with 0xFF00.
	  /// </summary>
	  swLeWarning                 = 0x6100,
		swLaWarning					= 0x6C00,

	// These status words are returned by the basic card
		
	  swCommandOK				  = 0x9000,
	  /// <summary>
	  /// Under ISO 7816-4 the low nibble of 0x63Cx carries the remaining try count, so a raw word
	  /// such as 0x63C2 needs masking to match this value.
	  /// </summary>
	  swRetriesRemaining          = 0x63C0,
	  swEepromWriteError          = 0x6581,
	  swBadEepromHeap             = 0x6582,
	  swBadFileChain              = 0x6583, 
	  swKeyNotFound               = 0x6611,
	  swPolyNotFound              = 0x6612,
	  swKeyTooShort               = 0x6613,
	  swKeyDisabled               = 0x6614, 
	  swUnknownAlgorithm          = 0x6615,
	  swAlreadyEncrypting         = 0x66C0, 
	  swNotEncrypting             = 0x66C1,
	  swBadCommandCRC             = 0x66C2,
	  swDesCheckError             = 0x66C3,
	  swCoprocessorError          = 0x66C4,
	  swAesCheckError             = 0x66C5,
	  swBadSignature              = 0x66C6,
	  swBadAuthenticate			  = 0x66C7,
	  swLcLeError                = 	0x6700,
	  swCommandTooLong            = 0x6781,
	  swResponseTooLong           = 0x6782,
	  swInvalidState              = 0x6985,
	  swCardUnconfigured          = 0x6986,
	  swNewStateError             = 0x6987,
	  swP1P2Error                 = 0x6A00,
	  swOutsideEeprom             = 0x6A02,
	  swDataNotFound              = 0x6A88,
	  swINSNotFound               = 0x6D00,
	  swCLANotFound               = 0x6E00,
	  swInternalError             = 0x6F00,


	// Status words used internally by this library
	  swNoCardReader              = 0x6790,
	  swCardReaderError           = 0x6791,
	  swNoCardInReader            = 0x6792,
	  swCardPulled                = 0x6793,
	  swT1Error                   = 0x6794,
	  swCardError                 = 0x6795,
	  swCardNotReset              = 0x6796,
	  swKeyNotLoaded              = 0x6797,
	  swCardTimedOut              = 0x679A,
	  swTermOutOfMemory           = 0x679B,
	  swBadDesResponse            = 0x679C,
	  swNoPcscDriver              = 0x679F,
	  swPcscReaderBusy            = 0x67A0,
	  swPcscError                 = 0x67A1,
	  swComPortBusy               = 0x67A2,

	  swBadATR                    = 0x67A3,
	  swT0Error                   = 0x67A4,
	  swPTSError                  = 0x67A7,
	  swDataOverrun               = 0x67A8,
	  swBadAesResponse            = 0x67A9,


	  /// <summary>
	  /// These reuse the INS and CLA classes (0x6Dxx and 0x6Exx) with 0x80 in the low byte, to tell
	  /// them apart from swINSNotFound and swCLANotFound.
	  /// </summary>
	  swReservedINS               = 0x6D80,
	  swReservedCLA               = 0x6E80,
	  swResponseTooShort          = 0x67C2,
        swUnexpectedResponse        = 0x67C3,



	  swAlreadyLocked             = 0x67CC,
	  swInvalidConnection         = 0x67CD,
	  swReaderLocked              = 0x67CE,


	  swNotSupported              = 0x67CF,

	// Component status words
	  swBadComponentName          = 0x69C0,
	  swComponentNotFound         = 0x69C1,
	  swAccessDenied              = 0x69C2,
	  swComponentAlreadyExists    = 0x69C3,
	  swBadComponentChain         = 0x69C4,
	  swNameTooLong               = 0x69C5,
	  swOutOfMemory               = 0x69C6,
	  swInvalidACR                = 0x69C7,
	  swBadComponentType          = 0x69C8,
	  swKeyUsage                  = 0x69CD,
	  swKeyAlgorithm              = 0x69CE,
	  swTooManyTempFlags          = 0x69D0,
	  swExecutableAcrDenied       = 0x69D1,
	  swApplicationNotFound       = 0x69D2,
	  swACRDepth                  = 0x69D3,
	  swBadComponentAttr          = 0x69D4,
	  swBadComponentData          = 0x69D5,
	  swBadAppFile                = 0x69D6,
	  swLoadSequenceActive        = 0x69D7,
	  swLoadSequenceNotActive     = 0x69D8,
	  swLoadSequencePhase         = 0x69D9,
	  swBadEaxTag                 = 0x69DC,
	  swSecureTransportActive     = 0x69DD,
	  swSecureTransportInactive   = 0x69DE,
	  swComponentReferenced       = 0x69DF,
	  swFileNotContiguous         = 0x69E0,
	  swAppFileOpen               = 0x69E1,

	// Pcodeerrors mapped to basic card codes
	  swPCodeError                = 0x6400,
	  swPCodeErrorStackOverflow       = swPCodeError + (int)PCodeError.pcStackOverflow,
	  swPCodeErrorDivideByZero        = swPCodeError + (int)PCodeError.pcDivideByZero,
	  swPCodeErrorNotImplemented      = swPCodeError + (int)PCodeError.pcNotImplemented,
	  swPCodeErrorBadRamHeap          = swPCodeError + (int)PCodeError.pcBadRamHeap,
	  swPCodeErrorBadEepromHeap       = swPCodeError + (int)PCodeError.pcBadEepromHeap,
	  swPCodeErrorReturnWithoutGoSub  = swPCodeError + (int)PCodeError.pcReturnWithoutGoSub,
	  swPCodeErrorBadSubscript        = swPCodeError + (int)PCodeError.pcBadSubscript,
	  swPCodeErrorBadBounds           = swPCodeError + (int)PCodeError.pcBadBounds,
	  swPCodeErrorInvalidReal         = swPCodeError + (int)PCodeError.pcInvalidReal,
	  swPCodeErrorOverflow            = swPCodeError + (int)PCodeError.pcOverflow,
	  swPCodeErrorNegativeSqrt        = swPCodeError + (int)PCodeError.pcNegativeSqrt,
	  swPCodeErrorDimensionError      = swPCodeError + (int)PCodeError.pcDimensionError,
	  swPCodeErrorBadStringCall       = swPCodeError + (int)PCodeError.pcBadStringCall,
	  swPCodeErrorOutOfMemory         = swPCodeError + (int)PCodeError.pcOutOfMemory,
	  swPCodeErrorArrayNotDynamic     = swPCodeError + (int)PCodeError.pcArrayNotDynamic,
	  swPCodeErrorArrayTooBig         = swPCodeError + (int)PCodeError.pcArrayTooBig,
	  swPCodeErrorDeletedArray        = swPCodeError + (int)PCodeError.pcDeletedArray,
	  swPCodeErrorPCodeDisabled       = swPCodeError + (int)PCodeError.pcPCodeDisabled,
	  swPCodeErrorBadSystemCall       = swPCodeError + (int)PCodeError.pcBadSystemCall,
	  swPCodeErrorBadKey              = swPCodeError + (int)PCodeError.pcBadKey,
	  swPCodeErrorBadLibraryCall      = swPCodeError + (int)PCodeError.pcBadLibraryCall,
	  swPCodeErrorStackUnderflow      = swPCodeError + (int)PCodeError.pcStackUnderflow,
	  swPCodeErrorInvalidAddress      = swPCodeError + (int)PCodeError.pcInvalidAddress,

	  /// <summary>
	  /// Casting an unlisted integer to StatusWord gives an unnamed value, not swOther.
	  /// </summary>
	  swOther = -1
	}
}
