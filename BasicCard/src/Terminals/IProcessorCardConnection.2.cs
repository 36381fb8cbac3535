using System;
using BasicCard.ProcessorCards;

namespace BasicCard.Terminals {

    /// <summary>
    /// <para>This interface represents a connection to a smartcard providing
    /// processor card services.</para>
    /// </summary>
    [CLSCompliant(true)]
    public interface IProcessorCardConnection:ICardConnection,IDisposable
    {
        /// <summary>
        /// <para>Execute a command and response.</para>
        /// <param name="cmd">the information to send to the card.</param>
        /// </summary>
        ResponseApdu DoCommandAndResponse(CommandApdu cmd);

        /// <summary>
        /// <para>get the protocol being used by the connection.</para>
        /// </summary>
	    int Protocol {
            // Protocol value passed to ICommandAndResponseCrypt.SetProtocol when preparing
            // messages.
            get;
        }

        /// <summary>
        /// <para>get and set a command and response crypt object.</para>
        /// </summary>
	    ICommandAndResponseCrypt CommandAndResponseCrypt {
            // When set, commands pass through EncryptCommand and responses through DecryptResponse
            // around DoCommandAndResponse.
            get;
            set;
        }
    }
}
