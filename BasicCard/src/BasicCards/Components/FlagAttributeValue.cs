/*
 * Bit flags for a flag component that combine with OR. For example, Set | Permanent is 0x03 and
 * all four flags are 0x0F.
 */
namespace BasicCard.BasicCards.Components
{
	using System;

	/// <summary>
	/// Defines the attributes of a flag component
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	[Flags]
	public enum FlagAttributeValue
	{
		Set = 0x01,
		Permanent = 0x02,
		ClearOnNewApp = 0x04,
		ClearOnCommand = 0x08,
	}
}
