using System;
using BasicCard;

namespace BasicCard.ProcessorCards {

    /// <summary>
    /// <para>Low level interface for reading and writting data using smart card
    /// protocols.</para>
    /// </summary>
    public interface ICardReaderProtocolInterface
    {
        /// <summary>
        /// <para>Send and Receive data using the low level transmission with
        /// Parity error signaling protocol of ISO 7816.</para>
        /// <param name="outval">Data to send.</param>
        /// <param name="timeout">The maximum amount of time to wait for the
        /// card to start responding. If the card responds, but takes too long
        /// to complete its response, the response will be cut off and a read
        /// error reported.
        /// </param>
        /// <exception cref="System.IO.IOException">A read or write error
        /// occurred while communicating with the device.
        /// </exception>
        /// </summary>
        byte[] ExchangeT0Outgoing(byte[] outval, int timeout);

        /// <summary>
        /// <para>Receive a response to an outgoing command sent previously.</para>
        /// </summary>
        /// <exception cref="System.IO.IOException">A read or write error
        /// occurred while communicating with the device.
        /// </exception>
        byte[] ExchangeT0Incomming(byte[] outval, int timeout);

        /// <summary>
        /// <para>Send and Receive data using the low level transmission with
        /// Parity error signaling protocol of ISO 7816. This method is used
        /// for sending single APDU command and getting back normal responses.</para>
        /// <param name="outval">Data to send. Must be a single APDU command
        /// </param>
        /// </summary>
        byte[] ExchangeT0Type1(byte[] outval, int timeout);

        /// <summary>
        /// <para>Send and Receive data using the low level Half Duplex 
        /// Asymmetric protocol of ISO 7816 part 3.</para>
        /// <remarks>This is a rather specialised protocol which is hardly
        /// ever used.
        /// </remarks>
        /// <param name="outval">Data to send. Must be a well formed block
        /// </param>
        /// <param name="outLen">Number of valid bytes in the output value to send
        /// </param>
        /// <param name="inval">array to use to receive input from card</param>
        /// <param name="blockTimeout">The maximum amount of time to wait for the
        /// card to start responding to a block. If a block is started, but not
        /// completed within the charchter timeout, no block will be received.
        /// </param>
        /// <param name="characterTimeout">The maximum amount of time to wait
        /// between characters. With T=1 protocol, no more than Bwt of wait time
        /// is allowed between input characters.
        /// </param>
        /// <exception cref="System.IO.IOException">A read or write error
        /// occurred while communicating with the device.
        /// </exception>
        /// </summary>
        int ExchangeT1Blocks(byte[] outval, int outLen, byte[] inval, 
            int blockTimeout, int characterTimeout);

        /// <summary>
        /// <para>Send and Receive data using the low level Half Duplex 
        /// Asymmetric protocol of ISO 7816 part 3, returning all data received.
        /// </para>
        /// <remarks>This is a rather specialised protocol which is hardly
        /// ever used.
        /// </remarks>
        /// <param name="outval">array of bytes to send.</param>
        /// <param name="blockTimeout">The maximum amount of time to wait for the
        /// card to respond to a block that it has started. If a block is started,
        /// but not completed within the charchter timeout, no block is received.
        /// </param>
        /// <param name="characterTimeout">The maximum amount of time to wait
        /// between characters. With T=1 protocol, no more than Bwt of wait time
        /// is allowed between input characters.
        /// </param>
        /// <exception cref="System.IO.IOException">A read or write error
        /// occurred while communicating with the device.
        /// </exception>
        /// </summary>
        byte[] ExchangeRawBlocks(byte[] outval, int blockTimeout, int characterTimeout);

        /// <summary>Execute a single request to change the low level TPDU
        /// protocol.</summary>
        /// <param name="outval">The bytes to send.</param>
        /// <param name="blockTimeout">The maximum amount of time to wait for the
        /// card to respond to a block that it has started. If a block is started,
        /// but not completed within the charchter timeout, no block is received.
        /// </param>
        /// <param name="characterTimeout">The maximum amount of time to wait
        /// between characters. With T=1 protocol, no more than Bwt of wait time
        /// is allowed between input characters.
        /// </param>
        /// <exception cref="System.IO.IOException">A read or write error
        /// occurred while communicating with the device.
        /// </exception>
        byte[] PtsRequest(byte[] outval, int blockTimeout, 
            int characterTimeout);

        /// <summary>Generate a parity error.</summary>
        /// <exception cref="System.IO.IOException">A read or write error
        /// occurred while communicating with the device.
        /// </exception>
        void GenerateParityError();

        /// <summary>
        /// <para>Delay for the given timeout without transmitting
        /// anything.</para>
        /// <remarks>This function is useful in situations where a new transfer
        /// needs to be ready.
        /// </remarks>
        /// </summary>
        void WaitForSilence(int timeout);

    }
}
