/*
 * Bit flags for the uses a key allows. None, 0, means no use, and a key allowed for Verify and
 * Sign has the mask 0x11.
 */
namespace BasicCard.BasicCards.Components
{
	using System;

	/// <summary>
	/// Defines the usages permitted for a key component
	/// </summary>
	[Serializable]
	[Flags]
	[CLSCompliant(true)]
	public enum KeyUsageMask
	{
		None = 0x00,
		Verify = 0x01,
		ExtAuth = 0x02,
		SMEnc = 0x04,
		SMMac = 0x08,
		Sign = 0x10,
		IntAuth = 0x20,
		SecTrans = 0x40,
	}
}
