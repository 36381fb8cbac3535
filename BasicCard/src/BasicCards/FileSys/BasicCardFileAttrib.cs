/*
 * Entry attribute codes where File is 0x40 and Dir is 0x50. Because Dir contains the File bit,
 * HasFlag(File) is true for both, so compare with == to tell them apart.
 */
namespace BasicCard.BasicCards.FileSys
{
	using System;

	/// <summary>
	/// Defines the attributes of a card file system entry
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	[Flags]
	public enum BasicCardFileAttrib
	{
		File = 0x40,
		Dir = 0x50,
	}
}
