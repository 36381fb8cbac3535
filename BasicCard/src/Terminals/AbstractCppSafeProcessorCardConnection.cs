/*
 * Adds the processor-card members of IProcessorCardConnection as further abstract members on top
 * of the abstract card connection base: APDU exchange, protocol, crypt hook and extended-length
 * support.
 */
using BasicCard.ProcessorCards;

namespace BasicCard.Terminals
{
    public abstract class AbstractCppSafeProcessorCardConnection :
        AbstractCppSafeCardConnection, IProcessorCardConnection
    {
        public abstract ResponseApdu DoCommandAndResponse(CommandApdu cmd);
        
        public abstract int Protocol
        {
            get;
        }

        public abstract BasicCard.ProcessorCards.ICommandAndResponseCrypt 
            CommandAndResponseCrypt
        {
            get;
            set;
        }
        
        public abstract bool SupportsExtendedLength 
        {
            get;
        }
    }
}
