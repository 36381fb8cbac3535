using System;
using BasicCard.Crypto.Messaging;

namespace BasicCard.Crypto.Messaging
{
	/// <summary>
	/// Implements an AES-EAX authenticated encryption engine.
	/// Please refer to: https://eprint.iacr.org/2003/069.pdf
	/// </summary>

	[CLSCompliant(true)]
	public partial class Eax
	{
		/// <summary>
		/// Instantiates OMAC engines.
		/// </summary>

		private OmacFactory omacFactory;

		/// <summary>
		/// Engine for hashing nonce.
		/// </summary>

		private OmacFactory.Omac1 U;

		/// <summary>
		/// Engine for hashing header part.
		/// </summary>

		private OmacFactory.Omac1 V;

		/// <summary>
		/// Engine for hashing ciphertext part.
		/// </summary>

		private OmacFactory.Omac1 W;

		/// <summary>
		/// The provided nonce.
		/// </summary>

		private byte[] N;

		/// <summary>
		/// The CTR AES operation mode handler.
		/// </summary>

		private Ctr ctr;

		/// <summary>
		/// Creates the authenticated encryption engine.
		/// </summary>
		/// <param name="algo">The AES algorithm.</param>
		/// <param name="key">The AES key.</param>

		public Eax(BaseAlgorithm algo, byte[] key)
		{
			// OmacFactory rejects any cipher whose block is not 16 bytes, so DES and Triple DES
			// keys fail here and only AES can be used.
			this.omacFactory = new OmacFactory(algo, key);

			this.U = omacFactory.CreateOmac1();
			this.V = omacFactory.CreateOmac1();
			this.W = omacFactory.CreateOmac1();
		}

		
		/// <summary>
		/// Provides a nonce for this cryptographic round.
		/// </summary>
		/// <param name="Nonce">The nonce to provide.</param>

		public void ProvideNonce(byte[] Nonce)
		{
			// This zero block serves as the tweak prefix for all three OMAC streams; only its last
			// byte changes, to 0, 1 and 2, so that U, V and W hash under different domains.
			byte[] block = new byte[omacFactory.BlockLen];
			
			U.Start();
			U.Append(block);
			U.Append(Nonce);
			// N is the OMAC of the nonce, and it seeds the counter stream, so ProvideNonce must
			// run before any ComputeCiphertext or ComputePlaintext call.
			N = U.End();

			// A new Ctr restarts the key stream for each nonce; reusing a nonce under the same key
			// reuses the key stream.
			ctr = new Ctr(this, N);

			V.Start();
			// This mutates the shared block after U has consumed it, giving V the tweak 0...01.
			block[block.Length-1] = 1;
			V.Append(block);
			
			
			W.Start();
			// This gives W the tweak 0...02; V and W stay open so that headers and data can be
			// appended in pieces.
			block[block.Length-1] = 2;
			W.Append(block);
		}

		/// <summary>
		/// Provides a header part as input.
		/// </summary>
		/// <param name="Header">The header data array.</param>
		/// <param name="startPos">The starting position of the header part.</param>
		/// <param name="len">Length of the header part.</param>

		public void ProvideHeader(byte[] Header, int startPos, int len)
		{
			V.Append(Header, startPos, len);
		}

		/// <summary>
		/// Provides a whole header as input.
		/// </summary>
		/// <param name="Header">The header data array.</param>

		public void ProvideHeader(byte[] Header)
		{
			V.Append(Header);
		}

		/// <summary>
		/// Provides a single octet as input.
		/// </summary>
		/// <param name="Header">The input byte.</param>

		public void ProvideHeader(byte Header)
		{
			V.Append(Header);
		}

		/// <summary>
		/// Computes a ciphertext from a given plaintext and
		/// provides the ciphertext as input to the tag hashing.
		/// This method allows cascading multiple ciphertext parts.
		/// </summary>
		/// <param name="data">The plaintext.</param>
		/// <param name="startPos">The starting position of the 
		/// plaintext part.</param>
		/// <param name="len">The length of the plaintext part.</param>

		public void ComputeCiphertext(byte[] data, int startPos, int len)
		{
			// On encryption, the data is encrypted first, then W hashes the resulting ciphertext
			// in place.
			ctr.Encrypt(data, startPos, len);

			W.Append(data, startPos, len);
		}

		/// <summary>
		/// Computes a ciphertext from a given plaintext and
		/// provides the ciphertext as input to the tag hashing.
		/// </summary>
		/// <param name="data">The plaintext.</param>

		public void ComputeCiphertext(byte[] data)
		{
			ComputeCiphertext(data, 0, data.Length);
		}

		/// <summary>
		/// Computes a plaintext from a given ciphertext and
		/// provides the ciphertext as input to the tag hashing.
		/// This method allows cascading multiple ciphertext parts.
		/// </summary>
		/// <param name="data">The ciphertext.</param>
		/// <param name="startPos">The starting position of the 
		/// ciphertext part.</param>
		/// <param name="len">The length of the ciphertext part.</param>

		
		public void ComputePlaintext(byte[] data, int startPos, int len)
		{
			// On decryption, W hashes the data before it is decrypted, so that in both directions
			// the tag covers the ciphertext.
			W.Append(data, startPos, len);
			ctr.Encrypt(data, startPos, len);			
		}

		/// <summary>
		/// Computes a plaintext from a given ciphertext and
		/// provides the ciphertext as input to the tag hashing.
		/// </summary>
		/// <param name="data">The ciphertext.</param>

		public void ComputePlaintext(byte[] data)
		{
			ComputePlaintext(data, 0, data.Length);
		}

		/// <summary>
		/// Compares a given tag to the computed tag value.
		/// The computed tag is determined by the parts of the message
		/// that were provided as inputs.
		/// 
		/// There were hashing calls missing, if you want to compare
		/// a legal tag.
		/// </summary>
		/// <param name="tag">The tag to verify.</param>
		/// <param name="verify">Tag storing array.</param>
		/// <param name="verifyStart">The starting position of the
		/// tag in the array.</param>
		/// <param name="verifyLen">The length of the tag part
		/// in the array.</param>
		/// <returns></returns>

		public static bool CompareTag(byte[] tag, byte[] verify, int verifyStart, int verifyLen)
		{
			return OmacFactory.CompareOmac(tag, verify, verifyStart, verifyLen);
		}

		/// <summary>
		/// Compares a given tag to the computed tag value.
		/// The computed tag is determined by the parts of the message
		/// that were provided as inputs.
		/// 
		/// There were hashing calls missing, if you want to compare
		/// a legal tag.
		/// </summary>
		/// <param name="tag">The tag to verify.</param>
		/// <param name="verify">Tag comparison vector.</param>
		/// <returns></returns>

		public static bool CompareTag(byte[] tag, byte[] verify)
		{
			return OmacFactory.CompareOmac(tag, verify);
		}


		/// <summary>
		/// The CTR (AES Counter) operation mode of the Eax
		/// scheme.
		/// </summary>

		private partial class Ctr
		{
			/// <summary>
			/// The 128 bit nonce.
			/// </summary>

			private byte[] N;
			
			/// <summary>
			/// The result from E[K->0]{NONCE}
			/// </summary>

			private byte[] S;
			
			/// <summary>
			/// Byte position in S
			/// </summary>

			private int pos;
			
			/// <summary>
			/// Block length of S;
			/// </summary>

			private int blocklen;

			/// <summary>
			/// The parent AES-EAX instance.
			/// </summary>

			private Eax eax;

			/// <summary>
			/// Creates the AES-CTR operation mode instance.
			/// </summary>
			/// <param name="eax">Parent AES-EAX instance.</param>
			/// <param name="N">The nonce from the EAX operation.</param>

			public Ctr(Eax eax, byte[] N)
			{
				this.eax = eax;
				// The nonce is cloned, so later changes to the caller's array do not affect the
				// counter.
				this.N = (byte[]) N.Clone();
				this.blocklen = eax.omacFactory.BlockLen;
				S = new byte[this.blocklen];
				this.pos = 0;
			}

			/// <summary>
			/// Computes E[K]->N, which will be used to xor encrypt
			/// or descrypt a cascaded fragment of input data.
			/// </summary>

			private void UpdateS()
			{
				// S is rebuilt from N and then encrypted to produce the next key-stream block.
				Array.Copy(N, 0, S, 0, blocklen);
				
				eax.omacFactory.EncryptBlock(S);
			}
		}
	}
}
