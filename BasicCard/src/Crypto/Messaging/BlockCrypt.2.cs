using System;
using System.Security.Cryptography;


namespace BasicCard.Crypto.Messaging
{
	/// <summary>
	/// Encrypts and decrypts blocks of data.
	/// </summary>

	[CLSCompliant(true)]
	public class BlockCrypt 
	{
		/// <summary>
		/// Encrypting cryptographic algorithm.
		/// </summary>

		private SymmetricAlgorithm crypt;

		/// <summary>
		/// Data encryptor.
		/// </summary>

		private ICryptoTransform encrypt;

		/// <summary>
		/// Data decryptor.
		/// </summary>

		private ICryptoTransform decrypt;

		/// <summary>
		/// Length of a block.
		/// </summary>

		private int blocklen;

		/// <summary>
		/// Initializes the cryptographic algorithm.
		/// </summary>
		/// <param name="algo">Selects the algorithm.</param>

		private void initAlgo(BaseAlgorithm algo)
		{
			switch(algo)
			{
				case BaseAlgorithm.Aes:
					crypt = new RijndaelManaged();
					break;

				case BaseAlgorithm.Des:
					crypt = new DESCryptoServiceProvider();
					break;

				case BaseAlgorithm.TripleDes:
					crypt = new TripleDESCryptoServiceProvider();
					break;

				default :
					throw new ArgumentOutOfRangeException("Invalid crypto algorithm.");
			}
		}

		/// <summary>
		/// Completes the cryptographic engine initialization.
		/// </summary>
		/// <param name="key">The cryptographic key.</param>

		private void init(byte[] key)
		{
			this.crypt.Key = key;
			// ECB with no padding makes each transform a raw single-block cipher call; the
			// chaining and counter modes built on top depend on that.
			this.crypt.Mode = CipherMode.ECB;
			this.crypt.Padding = PaddingMode.None;

			// BlockSize is in bits, so AES gives 128/8 = 16 bytes and DES or Triple DES give 64/8
			// = 8 bytes.
			this.blocklen = this.crypt.BlockSize/8;

			// The transforms are created after the key and mode are set, so they keep those
			// settings; changing crypt afterwards has no effect on them.
			this.encrypt = this.crypt.CreateEncryptor();
			this.decrypt = this.crypt.CreateDecryptor();
		}

		/// <summary>
		/// Initializes the cryptographic engine.
		/// </summary>
		/// <param name="algo">Selects the algorithm.</param>
		/// <param name="key">Cryptographic key.</param>

		public BlockCrypt(BaseAlgorithm algo, byte[] key)
		{
			this.initAlgo(algo);
			this.init(key);
		}

		/// <summary>
		/// Initializes the cryptographic engine with a pre-configured
		/// symmetric algorithm.
		/// </summary>
		/// <param name="crypt">Secret key algorithm implementation.</param>
		/// <param name="key">Cryptographic key.</param>

		public BlockCrypt(SymmetricAlgorithm crypt, byte[] key)
		{
			// The caller's algorithm instance is used as is and init overwrites its Key, Mode and
			// Padding.
			this.crypt = crypt;
			this.init(key);
		}

		/// <summary>
		/// Length of the processed blocks.
		/// </summary>

		public int BlockLen
		{
			get
			{
				return this.blocklen;
			}
		}
			

		/// <summary>
		/// Encrypts data in place.
		/// Only a block is processed.
		/// No memory allocation is done.
		/// </summary>
		/// <param name="data">The data to encrypt.</param>
		/// <param name="startpos">Encryption start position
		/// in the data array.</param>

		public void Encrypt(byte[] data, int startpos)
		{
			// Exactly blocklen bytes starting at startpos are transformed, so data must hold
			// startpos + blocklen bytes. With no padding, the result has the same length and can
			// be copied back in place.
			byte[] crypted = encrypt.TransformFinalBlock(data, startpos, blocklen);

			Array.Copy(crypted, 0, data, startpos, blocklen);
		}

		/// <summary>
		/// Decrypts data in place.
		/// Only a block is processed.
		/// No memory allocation is done.
		/// </summary>
		/// <param name="data">The data to decrypt.</param>
		/// <param name="startpos">Decryption start position
		/// in the data array.</param>

		public void Decrypt(byte[] data, int startpos)
		{
			// Same length rule as Encrypt: exactly one block is read at startpos and overwritten
			// with the result.
			byte[] decrypted = decrypt.TransformFinalBlock(data, startpos, blocklen);

			Array.Copy(decrypted, 0, data, startpos, blocklen);
		}
	}
}
