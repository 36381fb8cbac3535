using System;
using BasicCard.Logging;
using BasicCard.Crypto.Messaging;

namespace BasicCard.ProcessorCards
{
	/// <summary>
	/// defines an interface for getting encapsulated commands and
	/// decrypted responses.
	/// </summary>
	[CLSCompliant(true)]
	public interface ICommandAndResponseCrypt
	{
		/// <summary>
		/// Force the state machine to initial state
		/// </summary>
		void Reset();

		/// <summary>
		/// tell the machine the command-response protocol for logging
		/// </summary>
		/// <param name="prot">(integer) T value</param>
		void SetProtocol(int prot);

		/// <summary>
		/// Perform the encapsulation of command
		/// </summary>
		/// <param name="apdu">The clear text command</param>
		/// <returns>The encapsulated command or null</returns>
		CommandApdu EncryptCommand(CommandApdu apdu);

		/// <summary>
		/// Perform the decrypting of the response
		/// </summary>
		/// <param name="apdu">The card response</param>
		/// <returns>The decrypted response</returns>
		ResponseApdu DecryptResponse(ResponseApdu apdu);

		/// <summary>
		/// Turn encryption and decryption algorithms on
		/// </summary>
		/// <param name="encryptCommand"></param>
		/// <param name="decryptResponse"></param>
		void SetCryptOptions(bool encryptCommand, bool decryptResponse);
	}

}
