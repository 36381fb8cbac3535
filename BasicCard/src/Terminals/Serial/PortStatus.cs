/*
 * Numbers serial port outcomes from 0 to 9, with each value used once. OK and the next two members
 * take 0, 1 and 2 from their position, and the rest are set explicitly out of declaration order,
 * so COMPORT_BUSY is 7 and TIMED_OUT is 3. A new member needs an explicit value, because an
 * implicit one is the member above plus one and can collide.
 */
namespace BasicCard.Terminals.Serial
{
	/// <summary>
	/// Definition of <see cref="PortStatus" />
	/// </summary>
	public enum PortStatus : int
	{
		// (OK) With regard to the !comm status set after a call to ClearCommError() function, this value indicates that the communications device is in a normal state.
        OK = 0,
		// The result is -1. The port is invalid.
        INVALID_COMPORT,
		// The result is -1. Unrecoginzed API function called.
        COMPORT_NOT_SUPPORTED,
		// The result is -1. Already in USE
        COMPORT_BUSY = 7,
		// The result is -1. Error opening any port
        OPEN_PORT_ERROR = 4,
		// The result is -1. Timeout on waiting for a character
        TIMED_OUT = 3,
		// The result is -1. No character pending
        NO_CHAR = 5,
		// (CE-OVERRUN) With regard to the !comm status set after a call to ClearCommError() function, this value indicates that one or more characters have been correctly received on the port, but because no buffer space is available internally, they have been discarded without being passed to the upper layers of software for processing.
        DATA_OVERRUN = 8,
		// The result is -1. A serial communication error occurred.
        UNEXPECTED_ERROR = 6,
        /// <summary>
        /// PARITY_ERROR is 9, the highest value in use.
        /// </summary>
        PARITY_ERROR = 9
    } 
}
