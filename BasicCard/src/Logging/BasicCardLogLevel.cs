/*
 * Severity thresholds where a higher number is more severe, from Finest at 300 to Severe at 1000.
 * Off, at int.MaxValue, sits above them all and All, at int.MinValue, sits below them all.
 */
namespace BasicCard.Logging
{
	using System;

	/// <summary>
	/// Defines the levels of logging
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public enum BasicCardLogLevel
	{
		Off = int.MaxValue,
		Severe = 1000,
		Warning = 900,
		Info = 800,
		Config = 700,
		Reader = 600,
		Fine = 500,
		Finer = 400,
		Finest = 300,
		All = int.MinValue,
	}
}
