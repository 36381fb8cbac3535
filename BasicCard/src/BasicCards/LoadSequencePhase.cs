/*
 * Numbers the three load-sequence phases as Start 1, End 2 and Abort 3, so zero is not a named
 * phase.
 */
namespace BasicCard.BasicCards
{
	using System;

	/// <summary>
	/// Defines the phases of a load sequence
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public enum LoadSequencePhase
	{
		Start = 1,
		End = 2,
		Abort = 3,
	}
}
