/*
 * One bit per key algorithm, combined with OR into a mask, so all fourteen bits together give
 * 0x3FFF. The bits do not follow table order: TripleDesEde3Crc takes 0x2000, after EC211 at
 * 0x1000.
 */
namespace BasicCard.BasicCards.Components
{
	/// <summary>
	/// Defines the algorithms a key component may be used with
	/// </summary>
	public enum KeyAlgorithmMask
	{
		SingleDesCrc = 0x0001,
		TripleDesEde2Crc = 0x0002,
		TripleDesEde3Crc = 0x2000,
		Aes128 = 0x0004,
		Aes192 = 0x0008,
		Aes256 = 0x0010,
		EaxAes128 = 0x0020,
		EaxAes192 = 0x0040,
		EaxAes256 = 0x0080,
		OmacAes128 = 0x0100,
		OmacAes192 = 0x0200,
		OmacAes256 = 0x0400,
		EC167 = 0x0800,
		EC211 = 0x1000,
	}
}
