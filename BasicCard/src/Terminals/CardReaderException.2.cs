using System;

namespace BasicCard.Terminals
{
    /// <summary>
    /// Exception to be thrown by smart-card readers
    /// </summary>
    [Serializable]
    [CLSCompliant(true)]
    public class CardReaderException : CommsException
    {
        /// <summary>
        /// Supply an exception with a status word
        /// </summary>
        /// <param name="sw1sw2">a status word</param>
        public CardReaderException(StatusWord sw1sw2) : base(sw1sw2, "CardReaderException: " + GetErrorName (sw1sw2)) {}

        /// <summary>
        /// Supply an exception with component parts of a status word
        /// </summary>
        /// <param name="sw1">first byte of a status word</param>
        /// <param name="sw2">second byte of a status word</param>
        public CardReaderException (byte sw1, byte sw2) : this ((StatusWord) ((sw1 & 0xff) << 8 | (sw2 & 0xff))) {}
    }
}
