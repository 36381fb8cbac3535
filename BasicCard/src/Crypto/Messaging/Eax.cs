/*
 * Implements EAX authenticated encryption over a 16-byte block cipher by combining three OMAC1
 * streams with a counter-mode keystream. ProvideNonce must be called first for each packet: it
 * turns the nonce into N through U, starts a fresh counter from N, and restarts V for the header
 * and W for the ciphertext. Header bytes go to V, packet bytes go through the counter and W, and
 * ComputeTag closes V and W and XORs both with N. Encryption and decryption differ only in whether
 * W sees the bytes after or before the keystream XOR, so both sides MAC the ciphertext.
 */
using System;
using System.Security.Cryptography;

namespace BasicCard.Crypto.Messaging {

	/// <summary>
	/// This class implements the encrypt-and-authenticate function EAX
	/// </summary>
	[CLSCompliant(true)]
	public class Eax {
		/// <summary>
		/// Supplies the block cipher and cached subkeys shared by U, V and W and by the counter.
		/// </summary>
		private OmacFactory omacFactory;

		private OmacFactory.Omac1 U;

		private OmacFactory.Omac1 V;

		private OmacFactory.Omac1 W;

		/// <summary>
		/// OMAC of the current nonce; it seeds the counter and is folded into the tag.
		/// </summary>
		private byte[] N;

		private Ctr ctr;

		/// <summary>
		/// Initializes the Eax context with the specified encryption and algorithm.
		/// </summary>
		/// <param name="algo">Algorithm to use for encryption (e.g. AES, DES, TripleDES)</param>
		/// <param name="key">encryption key</param>
		public Eax(BaseAlgorithm algo, byte[] key) {
			omacFactory = new OmacFactory(algo, key);
			U = omacFactory.CreateOmac1();
			V = omacFactory.CreateOmac1();
			W = omacFactory.CreateOmac1();
		}    

		/// <summary>
		/// Provides the Nonce for constructing a new Eax header nonce triplet.
		/// </summary>
		/// <param name="Nonce">Nonce to use for Eax context initialization</param>
		public void ProvideNonce(byte[] Nonce) {
			// Zero block whose last byte is set to 0, 1 and 2 in turn, prefixing the nonce, header
			// and ciphertext streams so their OMACs stay distinct.
			byte[] tmp = new byte[omacFactory.BlockLen];

			// generate Nonce-dependent parameters
			U.Start();
			U.Append(tmp);
			U.Append(Nonce);
			N = U.End();
			// A new counter for each nonce restarts the keystream at block N with no leftover
			// bytes.
			ctr = new Ctr(this, N);

			V.Start();
			tmp[tmp.Length - 1] = 1;
			V.Append(tmp);

			W.Start();
			tmp[tmp.Length - 1] = 2;
			W.Append(tmp);
		}

		/// <summary>
		/// Provides an Eax header. Header data and packet data (ciphertext and
		/// plaintext see below) can be added in arbitrary order.
		/// </summary>
		/// <param name="Header">header data</param>
		/// <param name="startPos">start position in header data</param>
		/// <param name="len">header length</param>
		public void ProvideHeader(byte[] Header, int startPos, int len) {
			V.Append(Header, startPos, len);
		}

		/// <summary>
		/// Provides an Eax header. Header data and packet data (ciphertext and
		/// plaintext see below) can be added in arbitrary order.
		/// </summary>
		/// <param name="Header">Eax header (depending on the protocol)</param>
		public void ProvideHeader(byte[] Header) {
			V.Append(Header);
		}

		/// <summary>
		/// Provides an Eax single-byte header. Header data and packet data
		/// (ciphertext and plaintext see below) can be added in arbitrary order.
		/// </summary>
		/// <param name="Header">Eax header (depending on the protocol)</param>
		public void ProvideHeader(byte Header) {
			V.Append(Header);
		}

		/// <summary>
		/// Encrypt the raw data and add the ciphertext to the Eax calculation.
		///<p> Normally used immediately before sending a packet.</p>
		///<p> WARNING: this method should be used only once for a given packet. If
		/// any previous ciphertext or plaintext data has been added to this Eax
		/// object since the last call of the Start() method the results are not
		/// defined.</p>
		/// </summary>
		/// <param name="data">Data to encrypt</param>
		/// <param name="startPos">start position in input data</param>
		/// <param name="len">the number of bytes to process</param>
		public void ComputeCiphertext(byte[] data, int startPos, int len) {
			// Encrypt first, then MAC the result, so W sees ciphertext.
			ctr.Encrypt(data, startPos, len);
			W.Append(data, startPos, len);
		}

		/// <summary>
		/// Encrypt the raw data and add the ciphertext to the Eax calculation.
		///<p> Normally used immediately before sending a packet.</p>
		/// <p>WARNING: this method should be used only once for a given packet. If
		/// any previous ciphertext or plaintext data has been added to this Eax
		/// object since the last call of the Start() method the results are not
		/// defined.</p>
		/// </summary>
		/// <param name="data">data</param>
		public void ComputeCiphertext(byte[] data) {
			ComputeCiphertext(data, 0, data.Length);
		}

		/// <summary>
		/// Add plaintext data and decrypt the data to the raw packet. Do this for
		/// all plaintext data before calling the ComputeTag() method.
		/// <p>Normally used immediately before accepting a packet.</p>
		/// <p>WARNING: this method should be used only once for a given packet. If
		/// any previous ciphertext or plaintext data has been added to this Eax
		/// object since the last call of the Start() method the results are not
		/// defined.</p>
		/// </summary>
		/// <param name="data">Data to decrypt</param>
		/// <param name="startPos">start position in input data</param>
		/// <param name="len"> the number of bytes to process</param>
		public void ComputePlaintext(byte[] data, int startPos, int len) {
			// MAC the incoming ciphertext before the keystream XOR turns it into plaintext in
			// place; the same XOR serves both directions.
			W.Append(data, startPos, len);
			ctr.Encrypt(data, startPos, len);
		}

		/// <summary>
		/// Add plaintext data and decrypt the data to the raw packet. Do this for
		/// all plaintext data before calling the ComputeTag() method.
		///<p> Normally used immediately before accepting a packet.</p>
		///<p> WARNING: this method should be used only once for a given packet. If
		/// any previous ciphertext or plaintext data has been added to this Eax
		/// object since the last call of the Start() method the results are not
		/// defined.</p>
		/// </summary>
		/// <param name="data">Data to decrypt</param>
		public void ComputePlaintext(byte[] data) {
			ComputePlaintext(data, 0, data.Length);
		}

		/// <summary>
		/// Computes the Eax tag based on data added using ComputeCiphertext() and
		/// ComputePlaintext(). Normally used immediately before sending or
		/// immediately after receiving a packet.
		/// </summary>
		/// <returns>a new byte[] filled with the calculated tag</returns>
		public byte[] ComputeTag() {
			// Both V and W are closed here, so another tag for the same packet needs a new
			// ProvideNonce; the tag is 16 bytes because OmacFactory accepts only 16-byte blocks.
			byte[] tag = W.End();
			byte[] EaxVer = V.End();

			// xor the results
			for (int i = 0; i < tag.Length; i++) {
				tag[i] ^= (byte) (EaxVer[i] ^ N[i]);
			}
			return tag;
		}

		// for verify tags
		/// <summary>
		/// Compares two tags.
		/// </summary>
		/// <param name="tag">expected tag</param>
		/// <param name="verify">actual tag</param>
		/// <param name="verifyStart">start of actual tag data</param>
		/// <param name="verifyLen">length of actual tag data</param>
		/// <returns>true if tags are identical</returns>
		public static bool CompareTag(byte[] tag, byte[] verify, int verifyStart, int verifyLen) {
			return OmacFactory.CompareOmac(tag, verify, verifyStart, verifyLen);
		}

		/// <summary>
		/// Compares two tags.
		/// </summary>
		/// <param name="tag">expected tag</param>
		/// <param name="verify">actual tag</param>
		/// <returns>true if tags are identical</returns>
		public static bool CompareTag(byte[] tag, byte[] verify) {
			return OmacFactory.CompareOmac(tag, verify);
		}

		/// <summary>
		/// Counter Mode implementation used for EAX cipher operations
		/// </summary>
		private class Ctr {
			private byte[] N;
			private byte[] S;
			private int pos;
			private int blocklen;
			private Eax eax;

			public Ctr(Eax eax, byte[] N) {
				this.eax = eax;
				// Cloned so that advancing the counter leaves Eax.N, which ComputeTag needs,
				// unchanged.
				this.N = (byte[]) N.Clone();
				blocklen = eax.omacFactory.BlockLen;
				S = new byte[blocklen];
				pos = 0;
			}
			
			public void Encrypt(byte[] block, int startPos, int len) {
				for (int i = 0; i < len; i++) {
					// A new keystream block is made only when the next byte actually needs it, and
					// the counter is advanced right after, so the first block uses N itself, the
					// second N+1, and so on.
					if (pos == 0) {
						UpdateS();
						IncrementN();
					}
					block[startPos + i] ^= S[pos];
					pos++;
					if (pos >= blocklen) {
						pos = 0;
					}
				}
			}

			private void UpdateS() {
				Array.Copy(this.N, 0, S, 0, blocklen);
				eax.omacFactory.EncryptBlock(S);
			}

			
			private void IncrementN() {
				byte overflow;
				// Adds one to N as a big-endian number: trailing 0xff bytes become 0 and the carry
				// stops at the first byte that is not 0xff, e.g. ...05 FF FF becomes ...06 00 00;
				// a counter of all 0xff wraps to all zero.
				for (int i = N.Length - 1; i >= 0; i--) {
					byte tmp = N[i];
					if (tmp == (byte) 0xff) {
						overflow = 1;
						N[i] = 0;
					} else {
						overflow = 0;
						N[i]++;
					}
					
					if (overflow == 0) {
						break;
					}
				}
			}

		}
		
	}
}
