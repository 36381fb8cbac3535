/*
 * Card component kinds, with high-nibble codes from 0x10 to 0x70. Unknown is -1, outside those
 * byte codes.
 */
namespace BasicCard.BasicCards.Components
{
	using System;

	/// <summary>
	/// Defines the types of card components
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public enum ComponentType
	{
		Unknown = -1,
		File = 0x10,
		Acr = 0x20,
		Privilege = 0x30,
		Flag = 0x40,
		Key = 0x70,
	}
}
