/*
 * Card states numbered by position, from CardAbsent at 0 to CardPulled at 3, so a default value
 * reads as CardAbsent.
 */
namespace BasicCard.Terminals.VirtRdr
{
	enum SmartCardState : int
	{
		CardAbsent = 0,
		CardPresent,
		CardPoweredUp,
		CardPulled
	}
}
