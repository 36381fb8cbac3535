/*
 * Run and step modes numbered by declaration order, from rsPaused at 0 to rsStepAcross at 7.
 */
namespace BasicCard.Terminals.VirtRdr
{
	enum RunStepMode : int
	{
		rsPaused = 0,
		rsRun,
		rsInstStepInto,
		rsSourceStepInto,
		rsInstStepOver,
		rsSourceStepOver,
		rsStepOutOf,
		rsStepAcross
	}
}
