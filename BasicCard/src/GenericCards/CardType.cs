/*
 * The kinds of card a reader can report. Unknown is 0, so a default CardType value reads as
 * Unknown.
 */
namespace BasicCard.GenericCards
{
	using System;

	/// <summary>
	/// Identifies the type of a card found in a reader
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public enum CardType
	{
		Unknown = 0,
		Processor = 1,
		I2C = 2,
		XI2C = 3,
		S9 = 4,
		S10 = 5,
		Other = 6,
	}
}
