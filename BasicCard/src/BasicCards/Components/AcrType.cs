/*
 * Numbers the kinds of access rule. The structural kinds use 0x01 to 0x07, and the conditions from
 * WriteOnce to SecTrans use high-nibble codes 0x10 to 0xA0 with a zero low nibble.
 */
namespace BasicCard.BasicCards.Components
{
	using System;

	/// <summary>
	/// Defines the types of access condition rules
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public enum AcrType
	{
		Always = 0x01,
		Never = 0x02,
		And = 0x03,
		Or = 0x04,
		Qualified = 0x05,
		Not = 0x06,
		Indirect = 0x07,
		WriteOnce = 0x10,
		Verify = 0x20,
		ExtAuth = 0x30,
		SMEnc = 0x40,
		SMMac = 0x50,
		Privilege = 0x60,
		Flag = 0x70,
		Signed = 0x80,
		App = 0x90,
		SecTrans = 0xA0,
	}
}
