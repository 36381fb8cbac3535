/*
 * Performs CBC encryption and decryption in place on byte arrays, keeping the chaining block in iv
 * between calls so one message can be processed over several consecutive calls. A trailing partial
 * block is encrypted over the tail of the previous ciphertext block, so the output is the same
 * length as the input; Decrypt undoes this by working from the last block backwards.
 */
using System;

namespace BasicCard.Crypto.Messaging {
	/// <summary>
	/// This class provides CBC encryption and decryption for data packets.
	/// </summary>
	[CLSCompliant(true)]
	public class MessageCrypt {
		private BlockCrypt crypt; //implementation
		private byte[] iv; //current IV, plaintext
		private byte[] nextiv; //next IV if decrypting
		private int blocklen;

		/// <summary>
		/// Initialize context
		/// </summary>
		/// <param name="algo">the algorithm id</param>
		/// <param name="key">the key</param>
		public MessageCrypt(BaseAlgorithm algo, byte[] key) {
			crypt = new BlockCrypt(algo, key);
			blocklen = crypt.BlockLen;
			iv = new byte[blocklen];
			nextiv = new byte[blocklen];
		}        

		/// <summary>
		/// Encrypts a message. This method should be called repeatedly to encrypt
		/// a longer message in turns.
		///<p>Remember that this will only work if all blocks are processed in the
		/// exactly right order. Otherwise, the ciphertext (or the whole session)
		/// can not be decrypted.</p>
		/// </summary>
		/// <param name="message">the message array</param>
		/// <param name="startpos">the starting position of the block to process</param>
		/// <param name="len"> the number of bytes in this block. If not a multiple
		/// of the block size it will be extended by filling up the block with
		/// the last IV-processed ciphertext byte (well known CBC algorithm).</param>
		public void Encrypt(byte[] message, int startpos, int len) {
			// After each block, iv holds that ciphertext block, which chains into the next block
			// and into the next call.
			while (len >= blocklen) {
				for (int i = 0; i < blocklen; i++) {
					iv[i] ^= message[i + startpos];
				}
				crypt.Encrypt(iv, 0);
				Array.Copy(iv, 0, message, startpos, blocklen);
				len -= blocklen;
				startpos += blocklen;
			}
			
			// The len tail bytes are XORed into the last ciphertext block, and the result is
			// encrypted and written so it ends at the message's end, overwriting the last blocklen
			// - len bytes of the previous block; e.g. blocklen 16 and len 20 put the first block
			// at 0..15 and the final block at 4..19. This needs startpos + len >= blocklen.
			if (len > 0) {
				for (int i = 0; i < len; i++) {
					iv[i] ^= message[i + startpos];
				}
				crypt.Encrypt(iv, 0);
				Array.Copy(iv, 0, message, startpos + len - blocklen, blocklen);
			}
		}

		/// <summary>
		/// Decrypts a message. This method should be called repeatedly to decrypt
		/// a longer message in turns.
		/// <p>Remember that this will only work if all blocks are processed in the
		/// exactly right order. Otherwise, the ciphertext (or the whole session)
		/// can not be decrypted.</p>
		/// </summary>
		/// <param name="message">the message array</param>
		/// <param name="startpos">the starting position of the block to process</param>
		/// <param name="len">the number of bytes in this block.</param>
		public void Decrypt(byte[] message, int startpos, int len) {
			if (len == 0) {
				return;
			}
			// Decrypt walks from the last block backwards so each block can still XOR with the
			// previous ciphertext, which is not yet decrypted; the last ciphertext block is saved
			// first as the IV for the next call.
			int pos = startpos + len - blocklen;
			Array.Copy(message, pos, nextiv, 0, blocklen);
			
			// In the 20-byte example, decrypting 4..19 and rotating it left by 4 puts the
			// overwritten bytes of the first ciphertext block back at 4..15 and the tail, XORed
			// with that block's first bytes, at 16..19; XORing with bytes 0..3 gives the plaintext
			// tail, and the loop below then decrypts the restored first block.
			if ((len % blocklen) > 0) {
				crypt.Decrypt(message, pos);
				
				int i, j;
				byte tmp;
				
				// shift block
				for (i = 0; i < (len % blocklen); i++) {
					tmp = message[pos];
					for (j = 0; j < blocklen - 1; j++) {
						message[j + pos] = message[j + 1 + pos];
					}
					message[pos + blocklen - 1] = tmp;
				}
				
				// xor with ciphertext
				pos -= (len % blocklen);
				for (i = 0; i < (len % blocklen); i++) {
					message[pos + i + blocklen] ^= message[i + pos];
				}
				
				len -= (len % blocklen);
			}

			while (len > 0) {
				crypt.Decrypt(message, pos);

				byte[] civ;
				int civs;
				if (len > blocklen) {
					civ = message;
					civs = pos - blocklen;
				} else {
					civ = iv;
					civs = 0;
				}
				for (int i = 0; i < blocklen; i++) {
					message[i + pos] ^= civ[civs + i];
				}
				len -= blocklen;
				pos -= blocklen;
			}
			
			// set iv = nextiv;
			Array.Copy(nextiv, 0, iv, 0, blocklen);
		}

		/// <summary>
		/// Sets the IV used by the MessageCrypt. Should be done prior to the first
		/// call to Encrypt or Decrypt respectively.
		/// </summary>
		/// <param name="ivdata">containing the IV</param>
		/// <param name="start">start position of the IV data</param>
		public void SetIV(byte[] ivdata, int start) {
			Array.Copy(ivdata, start, iv, 0, blocklen);
		}
		
		/// <summary>
		/// Returns the length of the blocks this Messagecrypt works on.
		/// </summary>
		/// <returns>the block length</returns>
		public int BlockLen {
			get {
				return blocklen; 
			}
		}
	}
}
