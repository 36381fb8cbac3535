/*
 * Wraps a .NET symmetric algorithm as a raw single-block cipher. The algorithm is chosen by id or
 * supplied by the caller, then fixed to ECB with no padding, and one encryptor and one decryptor
 * are built once and reused. Encrypt and Decrypt each transform exactly one block in place at a
 * given offset, which MessageCrypt and OmacFactory use to build CBC and OMAC.
 */
using System;
using System.Security.Cryptography;

namespace BasicCard.Crypto.Messaging {
	/// <summary>
	/// This class provides operations for block-based cipher algorithms
	/// in ECB mode.
	/// </summary>
	[CLSCompliant(true)]
	public class BlockCrypt {
		private SymmetricAlgorithm crypt;

		private ICryptoTransform encrypt;

		private ICryptoTransform decrypt;

		private int blocklen;

		/// <summary>
		/// Initializes the cipher algorithm
		/// </summary>
		private void initAlgo(BaseAlgorithm algo) {
			switch (algo) {
			  case BaseAlgorithm.Aes:
				crypt = new RijndaelManaged();
				break;
			  case BaseAlgorithm.Des:
				crypt = new DESCryptoServiceProvider();
				break;
			  case BaseAlgorithm.TripleDes:
				crypt = new TripleDESCryptoServiceProvider();
				break;
			  default:
				throw new ArgumentOutOfRangeException("Invalid crypto algorithm.");
			}
		}

		/// <summary>
		/// Initialize the block cipher context.
		/// </summary>
		/// <param name="key">the key</param>
		private void init(byte[] key) {
			// The key must be set before the transforms are created, since each transform uses the
			// key and mode set at creation; the block length becomes 16 bytes for AES with
			// RijndaelManaged's default block size and 8 for DES and Triple-DES.
			crypt.Key = key;
			crypt.Mode = CipherMode.ECB;
			crypt.Padding = PaddingMode.None;
			blocklen = crypt.BlockSize / 8;
			encrypt = crypt.CreateEncryptor();
			decrypt = crypt.CreateDecryptor();
		}

		/// <summary>
		/// Constructs a new block cipher context.
		/// </summary>
		/// <param name="algo">the id of the cipher algorithm</param>
		/// <param name="key">the key</param>
		public BlockCrypt(BaseAlgorithm algo, byte[] key) {
			initAlgo(algo);
			init(key);
		}

		/// <summary>
		/// Constructs a new block cipher context.
		/// </summary>
		/// <param name="crypt">crypto algorithm object</param>
		/// <param name="key">the key</param>
		public BlockCrypt(SymmetricAlgorithm crypt, byte[] key) {
			// The supplied object is reconfigured in place: init overwrites its Key, Mode and
			// Padding.
			this.crypt = crypt;
			init(key);
		}

		/// <summary>
		/// Returns the length of the blocks the cipher deals with.
		/// </summary>
		/// <returns>the block length</returns>
		public int BlockLen {
			get {
				return blocklen; 
			}
		}

		/// <summary>
		/// Encrypts the data in-place.
		/// <p><em>Prerequisites:</em>
		/// <ul>
		/// <li>data.Length &gt;= startpos + BlockLen
		/// </ul>
		/// </summary>
		/// <param name="data">array containing the block to be encrypted</param>
		/// <param name="startpos">start position of the block in the array</param>
		public void Encrypt(byte[] data, int startpos) {
			// TransformFinalBlock returns a new array, so the result is copied back over the input
			// block; with no padding the input must be exactly one whole block.
			byte[] enc = encrypt.TransformFinalBlock(data, startpos, blocklen);
			System.Array.Copy(enc, 0, data, startpos, blocklen);
		}

		/// <summary>
		/// Decrypts the data in-place.
		///	<p><em>Prerequisites:</em>
		/// <ul>
		/// <li>data.Length &gt;= startpos + BlockLen
		/// </ul>
		/// </summary>
		/// <param name="data">array for the plaintext</param>
		/// <param name="startpos">start position of the block in the array</param>
		public void Decrypt(byte[] data, int startpos) {
			byte[] enc = decrypt.TransformFinalBlock(data, startpos, blocklen);
			System.Array.Copy(enc, 0, data, startpos, blocklen);
		}
	}
}
