/*
 * Result codes for parallel-port calls, all negative as signed ints; three are errors and one is a
 * warning.
 */
#region Usings


#endregion Usings

namespace QuateDex.LptPrt
{
	/// <summary>
	/// Enumeration of all kinds of return messages with nagative values
	/// </summary>
	public enum LptErrorCode
	{
		ErrorAlreadyOpen = -536870911, //0xE0000001
		ErrorInvalidPort = -536870910, //0xE0000002
		ErrorPortNotOpen = -536870909, //0xE0000003
		WarningNotAllWritten = -1610612735, //0xA0000001
	}
}
