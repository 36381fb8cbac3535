/*
 * Computes OMAC message authentication codes over a 16-byte block cipher. The factory derives L by
 * encrypting a zero block and lazily caches the subkeys L·u, L·u² and L/u; the Omac1 and Omac2
 * objects it creates share it and its cipher. Each Omac XORs appended data into a running block
 * and encrypts only when more data follows, so End can still mask the final block with a subkey
 * before the last encryption. Start must be called before reusing an Omac, since End does not
 * reset it.
 */
using System;

namespace BasicCard.Crypto.Messaging {

	/// <summary>
	/// This class produces OMAC's and initializes the OMAC-producing algorithms.
	/// </summary>
	[CLSCompliant(true)]
	public class OmacFactory {
		private byte[] L;
		private byte[] Lu;
		private byte[] Luu;
		private byte[] Ldivu;
		private BlockCrypt crypt;
		private int blocklen;

		/// <summary>
		/// Prepares the OMAC factory for producing OMAC's
		/// </summary>
		/// <param name="algo">the algorithm to use for hashing</param>
		/// <param name="key">the key to use for MACing</param>
		public OmacFactory(BaseAlgorithm algo, byte[] key) {
			crypt = new BlockCrypt(algo, key);
			blocklen = crypt.BlockLen;
			// Only 16-byte blocks are accepted because the field operations below work in
			// GF(2^128); DES and Triple-DES are rejected here.
			if (16 != blocklen) {
				throw new CommsException(StatusWord.swNotSupported); // unsupported cipher
			}
			
			L = new byte[blocklen];
			EncryptBlock(L);
		}

		/// <summary>
		/// Creates a new OMAC1 producer using this OmacFactory.
		/// </summary>
		/// <returns>a new Omac1 onject</returns>
		public Omac1 CreateOmac1() {
			return new Omac1(this);
		}

		/// <summary>
		/// Creates a new OMAC2 producer using this OmacFactory.
		/// </summary>
		/// <returns>a new OMAC2 object</returns>
		public Omac2 CreateOmac2() {
			return new Omac2(this);
		}

		// calculate L * u in GF(2^128)
		private static void GF128_MulBy_u(byte[] L) {
			// Shifts the 16 bytes left by one bit as a big-endian number, carrying each byte's top
			// bit into the byte before it; if the topmost bit falls off, 0x87 is XORed into the
			// last byte, e.g. 80 00 … 00 becomes 00 … 00 87.
			bool overflow = false;
			for (int i = L.Length - 1; i >= 0; i--) {
				byte overflow_next = (byte) (overflow ? (byte) 1 : (byte) 0);
				overflow = (0 != (L[i] & 0x80));
				L[i] <<= 1;
				L[i] += overflow_next;
			}

			if (overflow) {
				L[15] ^= 0x87;
			}
		}

		// caluculate L / u in GF(2^128)
		private static void GF128_DivBy_u(byte[] L) {
			// Shifts right by one bit, carrying each byte's low bit into the top of the next byte;
			// if the lowest bit falls off, the fixed XORs below are applied.
			bool overflow = false;
			for (int i = 0; i < L.Length; i++) {
				byte overflow_next = (byte) (overflow ? 0x80 : (byte) 0);
				overflow = (0 != (L[i] & 1));
				L[i] >>= 1;
				L[i] += overflow_next;
			}

			if (overflow) {
				L[0] ^= 0x80;
				L[L.Length - 1] ^= 0x43;
			}
		}

		// get L * u
		// uses caching of previous values to speed up
		private byte[] GetLu() {
			// The lock makes each cache entry get filled only once when several Omac objects
			// finish at the same time; callers clone the returned array before changing it.
			lock(this) {
				if (Lu == null) {
					Lu = (byte[]) L.Clone();
					GF128_MulBy_u(Lu);
				}
				return Lu;
			}
		}

		// get L * u^2
		// uses caching of previous values to speed up
		private byte[] GetLuu() {
			lock(this) {
				if (Luu == null) {
					Luu = (byte[]) GetLu().Clone();
					GF128_MulBy_u(Luu);
				}
				return Luu;
			}
		}

		// get L / u
		// uses caching of previous values to speed up
		private byte[] GetLdivu() {
			lock(this) {
				if (Ldivu == null) {
					Ldivu = (byte[]) L.Clone();
					GF128_DivBy_u(Ldivu);
				}
				return Ldivu;
			}
		}

		internal void EncryptBlock(byte[] block) {
			crypt.Encrypt(block, 0);
		}

		/// <summary>
		/// Returns the blocklength used by this OmacFactory
		/// </summary>
		/// <returns>the block length in octets</returns>
		public int BlockLen {
			get {
				return blocklen; 
			}
		}

		/// <summary>
		/// Compares an OMAC so some data.
		/// </summary>
		/// <param name="omac">the reference OMAC</param>
		/// <param name="verify">the OMAC to verify</param>
		/// <param name="verifyStart">the start position of the OMAC to verify</param>
		/// <param name="verifyLen">the length of the OMAC to verify</param>
		/// <returns>true if the OMAC's match exactly.</returns>
		public static bool CompareOmac(byte[] omac, byte[] verify,
			int verifyStart, int verifyLen) {
			// A length mismatch fails at once; otherwise bytes are compared until the first
			// difference.
			if (omac.Length != verifyLen) {
				return false;
			}
			for (int i = 0; i < verifyLen; i++) {
				if (omac[i] != verify[i + verifyStart]) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Compares an OMAC so some data.
		/// </summary>
		/// <param name="omac">the reference OMAC</param>
		/// <param name="verify">the OMAC to verify</param>
		/// <returns>true if the OMAC's match exactly.</returns>
		public static bool CompareOmac(byte[] omac, byte[] verify) {
			return CompareOmac(omac, verify, 0, verify.Length);
		}

		// internal base class for both OMAC-calculating implementations
		[CLSCompliant(true)]
		public abstract class Omac {
			internal byte[] block;

			internal int blockPtr;

			internal OmacFactory factory;

			public abstract byte[] End();

			protected internal Omac(OmacFactory factory) {
				this.factory = factory;
				block = new byte[factory.blocklen];
				Start();
			}

			/// <summary>
			/// Starts a new OMAC calculation.
			/// </summary>
			public void Start() {
				blockPtr = 0;
				for (int i = 0; i < factory.blocklen; i++) {
					block[i] = 0;
				}
			}

			/// <summary>
			/// Appends some octets to the data the OMAC is computed on.
			/// </summary>
			/// <param name="data">the data array</param>
			public void Append(byte[] data) {
				Append(data, 0, data.Length);
			}

			/// <summary>
			/// Appends some octets to the data the OMAC is computed on.
			/// </summary>
			/// <param name="data">the data array</param>
			/// <param name="start">the start index in the data array</param>
			/// <param name="len">the number of bytes to process</param>
			public void Append(byte[] data, int start, int len) {
				// XORs data into block; when the block is full and more data remains, the block is
				// encrypted and filling restarts. A full block is never encrypted while nothing
				// follows it, e.g. appending 16 bytes leaves blockPtr at 16 with the block still
				// unencrypted, and the next Append encrypts it first.
				if (len == 0) {
					return;
				}
				while (true) {
					int todo = factory.blocklen - blockPtr;
					if (todo > len) {
						todo = len;
					}
					for (int i = 0; i < todo; i++) {
						block[blockPtr + i] ^= data[start + i];
					}
					blockPtr += todo;
					len -= todo;
					if (len == 0) {
						return;
					}
					// encrypt block
					factory.EncryptBlock(block);
					blockPtr = 0;
					start += todo;
				}
			}

			/// <summary>
			/// Appends one byte to the data the OMAC is computed on.
			/// </summary>
			/// <param name="data">the byte to process</param>
			public void Append(byte data) {
				// The same deferral for one byte: a full block is encrypted only once another byte
				// arrives.
				if (blockPtr >= factory.blocklen) {
					factory.EncryptBlock(block);
					blockPtr = 0;
				}
				block[blockPtr] ^= data;
				blockPtr++;
			}
		}
		
		// OMAC 1 implementation
		[CLSCompliant(true)]
		public class Omac1 : Omac {
			
			public Omac1(OmacFactory factory) : base(factory) {}
			
			public override byte[] End() {
				byte[] OmacL;
				// A full final block (blockPtr 16) is masked with L·u; a partial or empty one is
				// padded with 0x80 right after the data and masked with L·u², e.g. 3 bytes put
				// 0x80 at index 3.
				if (blockPtr < factory.blocklen) {
					OmacL = (byte[]) factory.GetLuu().Clone();
					OmacL[blockPtr] ^= 0x80;
				} else {
					OmacL = (byte[]) factory.GetLu().Clone();
				}
				for (int i = 0; i < factory.blocklen; i++) {
					OmacL[i] ^= block[i];
				}
				factory.EncryptBlock(OmacL);
				return OmacL;
			}
		}
		
		// OMAC 2 implementation
		[CLSCompliant(true)]
		public class Omac2 : Omac {
			
			public Omac2(OmacFactory factory) : base(factory) {}
			
			public override byte[] End() {
				byte[] OmacL;
				// Works like Omac1, except that a partial or empty final block is masked with L/u
				// instead of L·u².
				if (blockPtr == factory.blocklen) {
					OmacL = (byte[]) factory.GetLu().Clone();
				} else {
					OmacL = (byte[]) factory.GetLdivu().Clone();
					OmacL[blockPtr] ^= 0x80;
				}
				for (int i = 0; i < factory.blocklen; i++) {
					OmacL[i] ^= block[i];
				}
				factory.EncryptBlock(OmacL);
				return OmacL;
			}
		}
	}
}
