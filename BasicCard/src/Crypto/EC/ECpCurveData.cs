/*
 * Supplies elliptic-curve parameters either from a built-in table, chosen by a 1-based index, or
 * parsed from a binary stream; both LoadCurve overloads wrap the resulting ECpData in an ECp.
 * Stream parsing reads everything into one 64 KiB buffer in three steps: a two-byte length L, a
 * fixed block of 10L+14 bytes, then a table of point coordinates whose size comes from a count
 * inside the fixed block. Each table coordinate is transformed with Beta and p before being stored
 * as L bytes.
 */
using System;
using QuateDex.Math;
using System.IO;

namespace BasicCard.Crypto.EC {
	///////////////////////////////////////////////////////////////////////////////////
	///
	///		ECpCurveData
	///
	/// Class ECpCurveData contains static methods that provide predefined elliptic 
	/// curves. 
	///
	///////////////////////////////////////////////////////////////////////////////////

	public partial class ECpCurveData {
		/// <summary>
		/// LoadCurve(int) reads entry index-1, so index 1 returns the first entry and 4 the last;
		/// inserting an entry here shifts the index of every later one.
		/// </summary>
		internal static ECpData[] PredefinedCurveData = new ECpData[]{
									//	4.3.1 Recommended prime-field elliptic curve domain parameters
		// P192v1
		new ECpData(192, 64, 2,
			"fffffffffffffffffffffffffffffffeffffffffffffffff", 
			"fffffffffffffffffffffffffffffffefffffffffffffffc", 
			"64210519e59c80e70fa7e9ab72243049feb8deecc146b9b1", 
			"ffffffffffffffffffffffff99def836146bc9b1b4d22831", 
			"188da80eb03090f67cbf20eb43a18800f4ff0afd82ff1012", 
			"07192b95ffc8da78631011ed6b24cdd573f977a11e794811", 
			//  Coefficients of the first verification pairing.
			"01",
			"6f022f4dc4eb10b8123190cea8c6719bc9ad7c61c8c24e8a", 
			"4ef99087661c0bc2dbf0f4a1b3ee286b68e235f24763af5f", 
			
			"01", 
			"8c86c31c30b15e11602b6706db76ac5898aa6a022cfbaf62", 
			"fd900b0585b5767449ca1cb7f3a033e9eac6b7fc77113be3", 
			0, 0, 0,
			0x0000, 0x0026, 0xFE, 0
		),

		// P-256
		new ECpData(256, 64, 2,
			"ffffffff00000001000000000000000000000000ffffffffffffffffffffffff",
			"ffffffff00000001000000000000000000000000fffffffffffffffffffffffc", 
			"5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b", 
			"ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551", 
			"6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296", 
			"4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5", 
			//  Coefficients of the first verification pairing.
			"01", 
			"6e113a8326ce403ebf97b63ff40ca1633b6701c4cba40726e7196b83a7cd3f12", 
			"a13cbeebda67941c0921ca94b43d15980d374a0cd865184bd58080205a643e21", 
			
			"03",
			"57376dd36779a7f31cf06c53feb3f3af3647b1b7017ef31b316c0a0301fd7f96", 
			"bbb1cccdfc00cae65a2e4c3f4e963a273b2d8eb329c93f2771a295c1e77233f3", 
			0, 0, 0,
			0x0000, 0x002e, 0xFE, 0
		),
		
		// P-384
		new ECpData(384, 0, 2,
			"fffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffeffffffff0000000000000000ffffffff",
			"fffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffeffffffff0000000000000000fffffffc",
			"b3312fa7e23ee7e4988e056be3f82d19181d9c6efe8141120314088f5013875ac656398d8a2ed19d2a85c8edd3ec2aef",
			"ffffffffffffffffffffffffffffffffffffffffffffffffc7634d81f4372ddf581a0db248b0a77aecec196accc52973",
			"aa87ca22be8b05378eb1c71ef320ad746e1d3b628ba79b9859f741e082542a385502f25dbf55296c3a545e3872760ab7",
			"3617de4a96262c6f5d9e98bf9292dc29f8f41dbd289a147ce9da3113b5f0b8c00a60b1ce1d7e819d7a431d7c90ea0e5f",
			//  Coefficients of the first verification pairing.
			"01",
			"08d999057ba3d2d969260045c55b97f089025959a6f434d651d207d19fb96e9e4fe0e86ebe0e64f85b96a9c75295df61", 
			"b13e13c971c48ff7473e2381f81820e4b1df0ec32c7bb53e2a657c2e58f442e5336c927d93f86c95187bb18b073a118a", 
			"03",
			"13dd29455c5c2a3d81fdd14a5b956315b86ebc29ff3ec38bfa22c979ba499479aa722fbb361e3544a11c8b9ec002bbed", 
			"1d31e41220583ccc107402e388776b97e7d894847c09a2ad4e70871b121b26a1ec1362f175173d6839b25e78dcda9584", 
			0, 0, 0,			
			0x0000, 0x004e, 0xFE, 0
		),
		
		// P-521
		new ECpData(521, 0, 2,
			"01ffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff",
			"01fffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffc",
			"0051953eb9618e1c9a1f929a21a0b68540eea2da725b99b315f3b8b489918ef109e156193951ec7e937b1652c0bd3bb1bf073573df883d2c34f1ef451fd46b503f00",
			"01fffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffa51868783bf2f966b7fcc0148f709a5d03bb5c9b8899c47aebb6fb71e91386409",
			"00c6858e06b70404e9cd9e3ecb662395b4429c648139053fb521f828af606b4d3dbaa14b5e77efe75928fe1dc127a2ffa8de3348b3c1856a429bf97e7e31c2e5bd66",
			"11839296a789a3bc0045c8a5fb42c7d1bd998f54449579b446817afbd17273e662c97ee72995ef42640c550b9013fad0761353c7086a272c24088be94769fd16650",
			//  Coefficients of the first verification pairing.
			"01",
			"05e4057a1478b76d303bbc4903f673ab41742f8b2c1161c2c1822e7fa6a2ba361eb01c360eb4a6a0fcace0dc856892bba17128528f2b51870b7dc28a28ab9c8dedfa",
			"126f32bc9f5841156a0ad4884b0c71c53ea33de26d9b1aeb1c84e1236ce3ca0158a310e278e136c693c2147b7f0f856cfb7a535f3426458b09ebc49fa2f5b2af767",
			
			"00",
			"03d4ab144ccb8f97acfb3f4e868dee4e0470d8321afec880b57c96b8ab6d533461bd2e75d40c068bb79dce1f6e867aa8604d530d27c928877ce19775c0b9a4152ba8",
			"1520259ef4ceefdcb16be418ace0e37d1994abd680036a016304b2f9f0c88ff7e06e57d0b1b211b678a7c9f3eb2ccce59c52ca852e994ff95eea26cde7942ed8275a",
			0, 0, 0,
			0x0000, 0x0060, 0xFE, 0 
		)
		};

		/////////////////////////////////////////////////////////////////////////////////
		///
		///		ECpCurveData.LoadCurve
		///
		/// Returns an ECp that represents one of the predefined curves. The index
		/// selects the requested predefined curve, starting at 1.
		///
		/////////////////////////////////////////////////////////////////////////////////
		
		public static ECp LoadCurve(int index) {
			// An index of 0 or above the array length makes the array access throw
			// IndexOutOfRangeException before any ECp is built.
			return new ECp(PredefinedCurveData[index-1], index);
		}

	
		/////////////////////////////////////////////////////////////////////////////////
		///
		///		ECpCurveData.ReadCurveBytes
		///
		/// Read exactly count bytes from str into buffer. If return requirement cannot be 
		/// met, raise an exception.
		///
		/////////////////////////////////////////////////////////////////////////////////

		private static void ReadCurveBytes(Stream str, byte[] buffer, int offset, int count) {
			// Read is called until all count bytes have arrived. Reaching end of stream first
			// raises BadCurveParams.
			while (count > 0) {
				int n = str.Read(buffer, offset, count);
				if (n <= 0)
					throw new ECException(ECErrorCode.BadCurveParams);
				offset += n;
				count -= n;
			}
		}
		/////////////////////////////////////////////////////////////////////////////////
		///
		///		ECpCurveData.LoadCurve
		///
		/// Allocate and return an ECp that represents a curve obtained from a stream.
		///
		/////////////////////////////////////////////////////////////////////////////////
		
		public static ECp LoadCurve(Stream str) {
			// Passes -1 as the index, a value no predefined curve uses because those start at 1.
			return new ECp(LoadCurveData(str), -1);
		}

		/////////////////////////////////////////////////////////////////////////////////
		///
		///		ECpCurveData.LoadCurveData
		///
		/// Load curve data from a stream. 
		///
		/////////////////////////////////////////////////////////////////////////////////
		
		internal static ECpData LoadCurveData(Stream str) {
			ECpData CurveData = new ECpData();
			// The whole record must fit here, so its total size, fixed block plus point table, is
			// capped at 65536 bytes.
			byte[] buffer = new byte[65536];
			
			//  Get prime number length.
			
			ReadCurveBytes(str, buffer, 0, 2);
			// The length is big-endian, so bytes 0x00 0x20 give L = 32.
			CurveData.pLen = buffer[0] * 256 + buffer[1];
			
			//  Get fixed length data from stream.
			
			int L = CurveData.pLen;
			// The fixed block is 10L+14 bytes: for L = 32 that is 334, and L can be at most 6552.
			// The product is computed in long.
			if (10L * L + 14 > buffer.Length)
				throw new ECException(ECErrorCode.BadCurveParams);
			// Fills offsets 2 through 10L+13, right after the two length bytes already read.
			ReadCurveBytes(str, buffer, 2, 10 * L + 14 - 2);
	
			//  Get the point table from stream.
			
			CurveData.AcceleratorData.nPoints = buffer[10 * L + 6] * 256 + buffer[10 * L + 7]; 
			// Each point takes 2L bytes, so with L = 32 at most 1018 points fit: (2*1018+10)*32+14
			// = 65486, while 1019 points would need 65550. The long arithmetic keeps a large count
			// times L from overflowing int before the comparison.
			if ((2L * CurveData.AcceleratorData.nPoints + 10) * L + 14 > buffer.Length)
				throw new ECException(ECErrorCode.BadCurveParams);
			// This length works out to 2*nPoints*L, the table stored right after the fixed block.
			ReadCurveBytes(str, buffer, 10 * L + 14, (2 * CurveData.AcceleratorData.nPoints + 10) * L + 14 - (10 * L + 14));
				
			// The fixed fields are L bytes each and follow one another from offset 2: p, then A at
			// L+2, B at 2L+2 and q at 3L+2.
			CurveData.p = new byte[L];
			System.Array.Copy((System.Array)buffer, 2, (System.Array)(CurveData.p), 0, L); 
	
			CurveData.A = new byte[L];
			System.Array.Copy((System.Array)buffer, L + 2, (System.Array)(CurveData.A), 0, L);	;
	
			CurveData.B = new byte[L];
			System.Array.Copy((System.Array)buffer, 2 * L + 2, (System.Array)(CurveData.B), 0, L);	;
	   
			CurveData.q = new byte[L];
			System.Array.Copy((System.Array)buffer, 3 * L + 2, (System.Array)(CurveData.q), 0, L);	;
				
			// The two G coordinates sit at 4L+2 and 5L+2.
			CurveData.G = new byte[2][];
			CurveData.G[0] = new byte[L];
			System.Array.Copy((System.Array)buffer, 4 * L + 2, (System.Array)(CurveData.G[0]), 0, L); 
	    
			CurveData.G[1] = new byte[L];
			System.Array.Copy((System.Array)buffer, 5 * L + 2, (System.Array)(CurveData.G[1]), 0, L); 
			
			CurveData.Z = new byte[L];
			System.Array.Copy((System.Array)buffer, 6 * L + 2, (System.Array)(CurveData.Z), 0, L); 

			// The last six bytes of the fixed block hold three big-endian 16-bit values, just
			// after the two-byte point count.
			CurveData.AcceleratorData.StartBit = ((int)buffer[10 * L + 8]) * 256 + ((int)buffer[10 * L + 9]);
			CurveData.AcceleratorData.EndBit = ((int)buffer[10 * L + 10]) * 256 + ((int)buffer[10 * L + 11]);
			CurveData.AcceleratorData.BitGap = ((int)buffer[10 * L + 12]) * 256 + ((int)buffer[10 * L + 13]);
			 
			BigNumber pBN = new BigNumber(CurveData.p, true);
			
			// Beta is L+4 bytes long and occupies offsets 9L+2 through 10L+5, ending where the
			// point count starts. For L = 32 that is offsets 290 to 325, with ExtraLen 36.
			int ExtraLen = L + 4;
			byte[] betaBytes = new byte[ExtraLen];
			System.Array.Copy(buffer, 9 * L + 2, betaBytes, 0, ExtraLen); 
			BigNumber Beta = new BigNumber(betaBytes, false); 
							   
			// The table is indexed by point and then coordinate, with j = 0 and j = 1 being that
			// point's two coordinates.
			CurveData.AcceleratorData.PointTable = new byte[CurveData.AcceleratorData.nPoints, 2][];
			
			byte[] coordBytes = new byte[L];
			for(int i = 0; i < CurveData.AcceleratorData.nPoints; i++)
				for(int j = 0; j < 2; j++) {
					// Coordinate j of point i lies at (10+2i+j)L+14. With L = 32, point 1's first
					// coordinate is at 12*32+14 = 398, just after point 0's 64 bytes that begin at
					// 334.
					System.Array.Copy(buffer, (10 + 2 * i + j) * L + 14, coordBytes, 0, L); 
					
					BigNumber Modif = new BigNumber(coordBytes, false); 
					BigNumber Quo = new BigNumber(Modif);
					
					// Quo starts from the coordinate value and is multiplied by Beta. The result
					// is then bounded to ExtraLen bytes, multiplied by p and added back to the
					// coordinate.
					Quo *= Beta;
				   
					// The product is rebuilt with ExtraLen as the length argument only when it is
					// longer than ExtraLen bytes; shorter products go on unchanged.
					if (Quo.ByteLength > ExtraLen) {
						byte[] quoBytes = Quo.ToByteArray();
						Quo = new BigNumber(quoBytes, ExtraLen);
					}

					Quo *= pBN;
					Modif += Quo;		
					// Shifts right by 8*ExtraLen bits, 288 bits for L = 32, which drops the low
					// ExtraLen bytes of the sum.
					Modif >>= 8 * ExtraLen; 

					// Each stored coordinate is an L-byte array.
					CurveData.AcceleratorData.PointTable[i,j] = Modif.ToByteArray(L, true); 
				}

			return CurveData;
		}
	}
}
