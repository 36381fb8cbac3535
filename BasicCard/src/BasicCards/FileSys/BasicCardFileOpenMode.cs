/*
 * Packs three fields into one byte: sharing in bits 0-1 (0 to 3), access in bits 2-3 (0x04, 0x08,
 * 0x0C) and mode in the high nibble (0x20 to 0x60). For example, ModeBinary | AccessReadWrite |
 * ShareLocked is 0x2F. Modes are not single bits, since ModeAppend 0x60 contains both 0x20 and
 * 0x40.
 */
namespace BasicCard.BasicCards.FileSys
{
	using System;

	/// <summary>
	/// Defines the sharing, mode and access values used to open a card file
	/// </summary>
	[Serializable]
	[Flags]
	[CLSCompliant(true)]
	public enum BasicCardFileOpenMode
	{
		ShareShared = 0x00,
		ShareReadLocked = 0x01,
		ShareWiteLocked = 0x02,
		ShareLocked = 0x03,
		ModeAppend = 0x60,
		ModeBinary = 0x20,
		ModeInput = 0x30,
		ModeOutput = 0x40,
		ModeRandom = 0x50,
		AccessRead = 0x04,
		AccessWrite = 0x08,
		AccessReadWrite = 0x0C,
	}
}
