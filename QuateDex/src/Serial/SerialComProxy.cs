/*
 * Numeric codes for serial-port parity, status and stop-bit settings, each enum numbered from 0
 * upward without gaps.
 */
namespace QuateDex.Serial
{
	/// <summary>
	/// Possible enumerations of stop bit parity.
	/// </summary>
	public enum SerialPortParity
	{
		SP_PARITY_NONE = 0,
		SP_PARITY_ODD = 1,
		SP_PARITY_EVEN = 2,
		SP_PARITY_MARK = 3,
		SP_PARITY_SPACE = 4,
		NONE = SP_PARITY_NONE
	}

	public enum SerialPortStatus
	{
		SPS_OK = 0,
		SPS_INVALID_COMPORT = 1,
		SPS_COMPORT_NOT_SUPPORTED = 2,
		SPS_TIMED_OUT = 3,
		SPS_OPEN_PORT_ERROR = 4,
		SPS_NO_CHAR = 5,
		SPS_UNEXPECTED_ERROR = 6,
		SPS_COMPORT_BUSY = 7,
		SPS_DATA_OVERRUN = 8,
		SPS_PARITY_ERROR = 9,
		SUCCESS = SPS_OK
	}

	/// <summary>
	/// Possible enumerations of stop bits.
	/// </summary>
	public enum SerialPortStopBits
	{
		/// <summary>
		/// The value is an index, not a count of stop bits: SP_STOP_1 is 0 and SP_STOP_1_5 is 1.
		/// </summary>
		SP_STOP_1 = 0,
		SP_STOP_1_5 = 1,
		SP_STOP_2 = 2,
		ONE = SP_STOP_1
	}
}
