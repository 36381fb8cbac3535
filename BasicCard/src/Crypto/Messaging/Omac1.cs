using System;
using System.Security.Cryptography;

namespace BasicCard.Crypto.Messaging
{
	/// <summary>
	/// Handles OMAC operations.
	/// Please refer to https://csrc.nist.gov/archive/modes/proposedmodes/ for details.
	/// </summary>
	[CLSCompliant(true)]
	public partial class OmacFactory
	{
		/// <summary>
		/// The E[K]->0^n value
		/// </summary>

		private byte[] L;

		/// <summary>
		/// The E[K]->0^n * u value
		/// </summary>

		private byte[] Lu;

		/// <summary>
		/// The E[K]->0^n * u^2 value
		/// </summary>

		private byte[] Luu;

		/// <summary>
		/// The E[K]->0^n * 1/u value
		/// </summary>

		private byte[] Ldivu;

		/// <summary>
		/// Cryptographic engine. 
		/// </summary>

		private BlockCrypt crypt;

		/// <summary>
		/// Block length.
		/// </summary>

		private int blocklen;

		
		/// <summary>
		/// Provides multiple OMAC instances.
		/// </summary>
		/// <param name="algo">The crypto algorithm.</param>
		/// <param name="key">The crypto key.</param>

		public OmacFactory(BaseAlgorithm algo, byte[] key)
		{
			this.crypt = new BlockCrypt(algo, key);
			this.blocklen = crypt.BlockLen;

			// The GF(2^128) doubling and halving used for Lu, Luu and Ldivu only works on 16-byte
			// blocks, so 8-byte ciphers are rejected.
			if(16 != blocklen)
			{
				throw new CommsException(StatusWord.swNotSupported);
			}

			L = new byte[blocklen];
			// L is the encryption of the all-zero block under the key, and it is the base for the
			// derived subkeys.
			this.EncryptBlock(L);
		}


		/// <summary>
		/// Creates an OMAC1 instance.
		/// </summary>
		/// <returns></returns>

		public Omac1 CreateOmac1()
		{
			return new Omac1(this);
		}

		/// <summary>
		/// Creates an OMAC2 instance.
		/// </summary>
		/// <returns></returns>

		public Omac2 CreateOmac2()
		{
			return new Omac2(this);
		}


		/// <summary>
		/// Computes and returns Lu.
		/// </summary>
		/// <returns></returns>

		private byte[] GetLu()
		{
			// The subkeys are computed lazily under a lock, so concurrent OMAC instances from one
			// factory compute each value once and share the same array.
			lock(this)
			{
				if(Lu == null)
				{
					Lu = (byte[]) L.Clone();
					GF128_MulBy_u(Lu);
				}

				return Lu;
			}
		}

		/// <summary>
		/// Computes and returns Luu.
		/// </summary>
		/// <returns></returns>

		private byte[] GetLuu()
		{
			lock(this)
			{
				if(Luu == null)
				{
					// Luu is derived from Lu, which is L doubled, so Luu is L multiplied by u
					// squared.
					Luu = (byte[]) GetLu().Clone();
					GF128_MulBy_u(Luu);
				}

				return Luu;
			}
		}

		/// <summary>
		/// Computes and returns Ldivu.
		/// </summary>
		/// <returns></returns>

		private byte[] GetLdivu()
		{
			lock(this)
			{
				if(Ldivu == null)
				{
					// Ldivu is derived directly from L, not from Lu.
					Ldivu = (byte[]) L.Clone();
					GF128_DivBy_u(Ldivu);
				}

				return Ldivu;
			}
		}

		/// <summary>
		/// Encrypts an ICBC block.
		/// </summary>
		/// <param name="block">The block to encrypt.</param>

		internal void EncryptBlock(byte[] block)
		{
			// The block is encrypted in place, so block must be at least one block long starting
			// at index 0.
			crypt.Encrypt(block, 0);
		}


		/// <summary>
		/// Provides the OMAC block length.
		/// </summary>

		public int BlockLen
		{
			get
			{
				return blocklen;
			}
		}

		/// <summary>
		/// Compares an omac (or cascade of omacs) to a byte array
		/// stream at given indexes.
		/// </summary>
		/// <param name="omac">The omac array part.</param>
		/// <param name="verify">The comparison array.</param>
		/// <param name="verifyStart">The omac array start position.</param>
		/// <param name="verifyLen">The omac length.</param>
		/// <returns></returns>

		public static bool CompareOmac(byte[] omac, byte[] verify, int verifyStart, int verifyLen)
		{
			// A length mismatch fails without comparing bytes. Otherwise the comparison returns at
			// the first differing byte.
			if(omac.Length != verifyLen)
			{
				return false;
			}

			for(int x=0; x<verifyLen; x++)
			{
				if(omac[x] != verify[x+verifyStart])
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Compares an omac (or cascade of omacs) to a byte array.
		/// </summary>
		/// <param name="omac">The omac.</param>
		/// <param name="verify">The comparison array.</param>
		/// <returns></returns>

		public static bool CompareOmac(byte[] omac, byte[] verify)
		{
			// verify.Length is used as the expected length, so omac must be exactly as long as the
			// whole verify array.
			return CompareOmac(omac, verify, 0, verify.Length);
		}


		/// <summary>
		/// Abstract Omac implementation class.
		/// </summary>

		[CLSCompliant(true)]
		public abstract partial class Omac
		{
			/// <summary>
			/// Accumulator.
			/// </summary>

			internal byte[] block;

			/// <summary>
			/// Accumulator position pointer.
			/// </summary>

			internal int blockPtr;

			/// <summary>
			/// Containing factory.
			/// </summary>

			internal OmacFactory factory;

			/// <summary>
			/// Termination routine, which specializes in Omac1 and Omac2.
			/// </summary>
			/// <returns></returns>

			public abstract byte[] End();

			/// <summary>
			/// Omac constructor.
			/// </summary>
			/// <param name="factory">The containing factory.</param>

			protected internal Omac(OmacFactory factory)
			{
				this.factory = factory;
				// Each instance has its own accumulator, while the factory's subkeys and cipher
				// are shared.
				this.block = new byte[factory.blocklen];

				// Calling Start here leaves a new instance ready to Append without a separate
				// reset.
				this.Start();
			}


			/// <summary>
			/// Initializes Omac computation.
			/// </summary>

			public void Start()
			{
				// Start resets both the position and the accumulator, so one instance can be
				// reused for a new MAC, as Eax does on each nonce.
				this.blockPtr = 0;

				for(int x=0; x<factory.blocklen; x++)
				{
					block[x] = 0;
				}
			}

			/// <summary>
			/// Appends an entire message to a hash computation cascade.
			/// </summary>
			/// <param name="data">Message string.</param>

			public void Append(byte[] data)
			{
				Append(data, 0, data.Length);
			}

		}

		/// <summary>
		/// Specialized Omac1 implementation.
		/// </summary>

		[CLSCompliant(true)]
		public partial class Omac1 : Omac
		{
			/// <summary>
			/// Omac1 Constructor.
			/// </summary>
			/// <param name="factory">Containing omac factory.</param>

			public Omac1(OmacFactory factory) : base(factory)
			{
			}
			
		}


		/// <summary>
		/// Specialized Omac2 implementation.
		/// </summary>

		[CLSCompliant(true)]
		public partial class Omac2 : Omac
		{
			/// <summary>
			/// Omac2 Constructor.
			/// </summary>
			/// <param name="factory">Containing omac factory.</param>

			public Omac2(OmacFactory factory) : base(factory)
			{
			}
		}

	}
}
