/*
 * Numbers the cipher algorithms with the family in the high nibble and the variant in the low
 * nibble: 0x1x Sglfsr, 0x2x DES, 0x3x AES, 0x4x EAX-AES and 0x8x OMAC-AES. Auto is 0, and None is
 * -1, which lies outside the byte range.
 */
namespace BasicCard.BasicCards
{
	using System;

	// Values are consistent with basic card values
	/// <summary>
	/// Defines all of the crypt algorithms supported by the basic card
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public enum CryptAlgo
	{
        None = -1,
		Auto = 0x00,
		Sglfsr = 0x11,
		SglfsrCrc = 0x12,
		Des = 0x21,
		TripleDes = 0x22,
		DesCrc = 0x23,
		TripleDesEde2Crc = 0x24,
		TripleDesEde3Crc = 0x25,
		Aes128 = 0x31,
		Aes192 = 0x32,
		Aes256 = 0x33,
		EaxAes128 = 0x41,
		EaxAes192 = 0x42,
		EaxAes256 = 0x43,
		OmacAes128 = 0x81,
		OmacAes192 = 0x82,
		OmacAes256 = 0x83,
	}
}
