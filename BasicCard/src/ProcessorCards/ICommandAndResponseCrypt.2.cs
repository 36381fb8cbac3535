using System;

namespace BasicCard.ProcessorCards {

    /// <summary>
    /// <para>Modify command and response data traffic as it passes between a
    /// reader and a card.</para>
    /// </summary>
    [CLSCompliant(true)]
    public interface ICommandAndResponseCrypt
    {
        /// <summary>
        /// <para>Re-initialise the cryptogram service to a state that can be
        /// re-used.</para>
        /// </summary>
        void Reset();

        /// <summary>
        /// <para>Indicate the protocol being used between the reader and the
        /// card.</para>
        /// <para>This information is useful in the preparation of message
        /// headers, and the appropriate calculation of error codes for
        /// outgoing data.</para>
        /// </summary>
	    void SetProtocol(int prot);

        /// <summary>
        /// <para>Perform a transformation upon a message prior to its sending
        /// to the card.</para>
        /// <para>The returned value may have a markedly differing value, or its
        /// implementation might just provide increased security on a feature
        /// by feature basis.</para>
        /// <param name="apdu">The APDU to encrypt or sign.</param>
        /// </summary>
        CommandApdu EncryptCommand(CommandApdu apdu);

        /// <summary>
        /// <para>Perform a transformation upon a message after it has been
        /// received from the card.</para>
        /// <para>The returned value may have a markedly differing value, or its
        /// implementation might just provide increased security on a feature
        /// by feature basis.</para>
        /// <param name="apdu">The APDU to decrypt or verify.</param>
        /// </summary>
        ResponseApdu DecryptResponse(ResponseApdu apdu);

        /// <summary>
        /// <para>Indicate if data should be modified or not on incomming and / or
        /// outgoing data paths.</para>
        /// <param name="encryptCommand">Modify commands.</param>
        /// <param name="decryptResponse">Modify responses.</param>
        /// </summary>
        void SetCryptOptions(bool encryptCommand, bool decryptResponse);
    }
}
