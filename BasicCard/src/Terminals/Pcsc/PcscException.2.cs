using QuateDex.Native;

namespace BasicCard.Terminals.Pcsc
{
    /// <summary>
	/// Extends card reader exception to cover PC/SC exceptions such as 
	/// "Reader unavailable", "No smartcard", "Smartcard has been reset",
	/// "Cannot detect operation" ...
    /// </summary>
    public class PcscException : CardReaderException
    {
        private WinSysException sysException = null;

        /// <summary>
        /// Supply an exception with a status word and PCSC error code
        /// </summary>
        /// <param name="sw1sw2">a status word</param>
        /// <param name="scardError">a PCSC error code</param>
        public PcscException (StatusWord sw1sw2, SCard.SCardErrorCode scardError) : 
            base (sw1sw2)
        {
            // Keeps the PC/SC code both as HResult and as a system error whose text is added to
            // Message.
            sysException = new WinSysException((int)scardError);
            HResult = (int) scardError;
        }

		public override string Message
		{
			get
			{
				// Base text, a newline, then the system text for the PC/SC code.
				return base.Message+"\n"+sysException.Message;
			}
		}
    }
}
