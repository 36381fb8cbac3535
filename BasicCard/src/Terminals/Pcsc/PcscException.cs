/*
 * Reader exception that also carries a PC/SC error code. The code becomes the exception's HResult
 * and is wrapped in a WinSysException, whose message is appended to the base message.
 * Serialization stores that inner object under the PE_sysException key, and the serialization
 * constructor reads it back from there.
 */
using BasicCard.Logging;
using System;
using System.Runtime.Serialization;
using QuateDex.Native;

namespace BasicCard.Terminals.Pcsc
{
    [Serializable]
    [CLSCompliant(true)]
    public class PcscException : CardReaderException
    {                
        private WinSysException sysException;

        public PcscException(StatusWord sw1sw2,
               SCard.SCardErrorCode scardError)
            : base(sw1sw2)
        {
            sysException = new WinSysException((int)scardError);
            this.HResult = (int)scardError;
        }

        public PcscException(
                SerializationInfo info,
                StreamingContext context)
            : base(info, context)
        {            
            sysException = (WinSysException)info.GetValue("PE_sysException",
                typeof(WinSysException));            
        }

        public override String Message
        {
            get
            {
                // The base text and the system error text are joined by a newline.
                return base.Message + "\n" + sysException.Message;
            }
        }

        public override void GetObjectData(SerializationInfo info,
                    StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("PE_sysException", sysException,
                    typeof(WinSysException));
        }
    }
}
