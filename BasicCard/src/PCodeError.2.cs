using System;

namespace BasicCard {

    /// <summary>
    /// <para>Error code values in the low byte of an SW1 SW2 PCODE_ERROR 0x87xx
    /// response.
    /// </para>
    /// </summary>
    [Serializable()]
    [CLSCompliant(true)]
    public enum PCodeError {
        /// <summary>PCodeError: Stack Overflow</summary>
        pcStackOverflow = 0x01,
        /// <summary>PCodeError: Divide by zero</summary>
        pcDivideByZero = 0x02,
        /// <summary>PCodeError: Not implemented</summary>
        pcNotImplemented = 0x03,

        /// <summary>PCodeError: Bad RAM heap</summary>
        pcBadRamHeap = 0x04,
        /// <summary>PCodeError: Bad EEPROM heap</summary>
        pcBadEepromHeap = 0x05,
        /// <summary>PCodeError: Return without gosub</summary>
        pcReturnWithoutGoSub = 0x06,
        /// <summary>PCodeError: Bad subscript</summary>
        pcBadSubscript = 0x07,

        /// <summary>PCodeError: Bad bounds</summary>
        pcBadBounds = 0x08,
        /// <summary>PCodeError: Invalid real</summary>
        pcInvalidReal = 0x09,
        /// <summary>PCodeError: Overflow</summary>
        pcOverflow = 0x0A,
        /// <summary>PCodeError: Negative square root</summary>
        pcNegativeSqrt = 0x0B,

        /// <summary>PCodeError: Dimension error</summary>
        pcDimensionError = 0x0C,
        /// <summary>PCodeError: Bad string call</summary>
        pcBadStringCall = 0x0D,
        /// <summary>PCodeError: Out of memory</summary>
        pcOutOfMemory = 0x0E,
        /// <summary>PCodeError: Array not dynamic</summary>
        pcArrayNotDynamic = 0x0F,

        /// <summary>PCodeError: Array too big</summary>
        pcArrayTooBig = 0x10,
        /// <summary>PCodeError: Deleted array</summary>
        pcDeletedArray = 0x11,
        /// <summary>PCodeError: PCode disabled</summary>
        pcPCodeDisabled = 0x12,
        /// <summary>PCodeError: Bad system call</summary>
        pcBadSystemCall = 0x13,

        /// <summary>PCodeError: Bad key</summary>
        pcBadKey = 0x14,
        /// <summary>PCodeError: Bad library call</summary>
        pcBadLibraryCall = 0x15,
        /// <summary>PCodeError: Stack Underflow</summary>
        pcStackUnderflow = 0x16,
        /// <summary>PCodeError: Invalid address</summary>
        pcInvalidAddress = 0x17,

    }
}
