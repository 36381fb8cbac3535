using System;

namespace BasicCard.Crypto.Messaging
{
	/// <summary>
	/// Provides message encryption facilities.
	/// </summary>

	[CLSCompliant(true)]
	public class MessageCrypt
	{
		/// <summary>
		/// Calls to crypt a block.
		/// </summary>

		private BlockCrypt crypt;

		/// <summary>
		/// Current IV.
		/// </summary>

		private byte[] iv;

		/// <summary>
		/// Next IV.
		/// </summary>

		private byte[] nextiv;

		/// <summary>
		/// The length of a block.
		/// </summary>

		private int blocklen;

		/// <summary>
		/// Initializes the message crypting instance.
		/// </summary>
		/// <param name="algo">Cryptographic algorithm.</param>
		/// <param name="key">Shared key.</param>

		public MessageCrypt(BaseAlgorithm algo, byte[] key)
		{
			// The block length comes from the chosen cipher, so the IV arrays are 16 bytes for AES
			// and 8 bytes for DES or Triple DES.
			this.crypt = new BlockCrypt(algo, key);

			this.blocklen = crypt.BlockLen;
			this.iv = new byte[blocklen];
			this.nextiv = new byte[blocklen];
		}

		/// <summary>
		/// Sets the new IV (Initialization Vector) for the
		/// next matching encryption/decryption call.
		/// </summary>
		/// <param name="ivdata">IV data.</param>
		/// <param name="start">IV start position in the data.</param>

		public void SetIV(byte[] ivdata, int start)
		{
			// Exactly blocklen bytes are read from start, so ivdata must hold start + blocklen
			// bytes.
			Array.Copy(ivdata, start, iv, 0, blocklen);
		}

		/// <summary>
		/// The block length of the algorithm. Used for
		/// IV size, and padding purposes.
		/// </summary>

		public int BlockLen
		{
			get
			{
				return blocklen;
			}
		}

	}
}
