/*
 * Single-bit access flags that combine with OR. For example, Read | Write is 0x03 and all five
 * flags together are 0x1F.
 */
namespace BasicCard.BasicCards.Components
{
	using System;

	/// <summary>
	/// Defines the kinds of access an access condition rule controls
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	[Flags]
	public enum AcrAccessType
	{
		Read = 0x01,
		Write = 0x02,
		Execute = 0x04,
		Delete = 0x08,
		Grant = 0x10,
	}
}
