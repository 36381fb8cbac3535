/*
 * Declares the numeric constants for the Win32 serial-communication calls: wait results, error
 * codes, baud rates, line settings, flow-control modes, and the error, escape, event and
 * modem-status values. Every enum backed by uint is marked CLSCompliant(false), because uint is
 * not a CLS-compliant type. The bit-mask enums carry [Flags] and combine with OR, while the others
 * hold one value at a time.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Threading;

namespace QuateDex.Serial.MsComm
{
	/// <summary>
	/// Constants used by the Win32 API calls
	/// </summary>
	[System.CLSCompliant(false)]
	public enum APIConstants : uint
	{
		WAIT_OBJECT_0		= 0,
		WAIT_ABANDONED		= 0x00000080,
		/// <summary>
		/// WAIT_ABANDONED and WAIT_ABANDONED_0 share 0x80, and WAIT_FAILED and INFINITE share
		/// 0xFFFFFFFF. Enum.ToString on either value may therefore report either name, so compare
		/// these numerically.
		/// </summary>
		WAIT_ABANDONED_0	= 0x00000080,
		WAIT_FAILED			= 0xFFFFFFFF,
		INFINITE			= 0xFFFFFFFF, 
	}

	/// <summary>Decimal versions of the errors the Win32 Comm functions can return</summary>
	public enum APIErrors : int
	{
		ERROR_FILE_NOT_FOUND = 2,
		ERROR_INVALID_NAME	 = 123,
		ERROR_ACCESS_DENIED  = 5,
		ERROR_INVALID_HANDLE = 6,
		ERROR_IO_PENDING     = 997
	}

	/// <summary>
	/// Some of the more common baudrates that can be passed to the Comm ports
	/// </summary>
	[System.CLSCompliant(false)]
	public enum BaudRates : uint
	{
		/// <summary>
		/// Each value is the rate itself in bits per second, so a member casts straight to the
		/// number.
		/// </summary>
		CBR_110		=	110,
		CBR_300		=	300,
		CBR_600		=	600,
		CBR_1200	=	1200, 
		CBR_2400	=	2400,
		CBR_4800	=	4800,
		CBR_9600	=	9600,
		CBR_14400	=	14400,
		CBR_19200	=	19200,
		CBR_38400	=	38400,
		CBR_56000	=	56000,
		CBR_57600	=	57600,
		CBR_115200	=	115200,
		CBR_128000	=	128000,
		CBR_256000	=	256000
	}

	/// <summary>Handshake Mode</summary>
	public enum Handshake
	{
		none,
		XonXoff,
		CtsRts,
		DsrDtr
	};

	/// <summary>StopBit Mode</summary>
	public enum StopBits
	{
		/// <summary>
		/// Implicit numbering gives 0, 1 and 2, the same values as SerialPortStopBits; Parity below
		/// likewise matches SerialPortParity 0 to 4.
		/// </summary>
		one,
		onePointFive,
		two
	}

	/// <summary>Parity Mode</summary>
	public enum Parity
	{
		none,
		odd,
		even,
		mark,
		space
	}

	/// <summary>RTS Flow Control</summary>
	public enum RTSControlFlows
	{
		disable,
		enable,
		handshake,
		toggle
	}

	/// <summary>
	/// DTR Flow Control
	/// </summary>
	public enum DTRControlFlows
	{
		disable,
		enable,
		handshake
	}

	/// <summary>
	/// CommErrorFlags
	/// </summary>
	[System.CLSCompliant(false)]
	[Flags]
	public enum CommErrorFlags : uint
	{
		/// <summary>
		/// Bits combine, so a parity error together with a framing error reads 0x000C.
		/// </summary>
		RXOVER		= 0x0001,   // receive queue overflow
		OVERRUN		= 0x0002,   // receive hardware overrun
		RXPARITY	= 0x0004,   // parity error
		FRAME		= 0x0008,   // framing error
		BREAK		= 0x0010,   // break detected
		TXFULL		= 0x0100,   // tx queue is full
		PTO			= 0x0200,   // LPTx Timeout
		IOE			= 0x0400,   // LPTx I/O Error
		DNS			= 0x0800,   // LPTx Device not Selected
		OOP			= 0x1000,   // LPTx Out-Of-Paper
		MODE		= 0x8000    // requested mode unsupported
	}

	/// <summary>
	/// Communication Escape Chars
	/// </summary>
	[System.CLSCompliant(false)]
	public enum CommEscapes : uint
	{
		/// <summary>
		/// This enum has no [Flags] and its values are consecutive, so OR-ing two escapes gives a
		/// different one: SETXOFF | SETXON is 3, which is SETRTS.
		/// </summary>
		SETXOFF			= 1,		// Simulate XOFF
		SETXON			= 2,		// Simulate XON
		SETRTS			= 3,		// Set RTS high
		CLRRTS			= 4,		// Set RTS low
		SETDTR			= 5,		// Set DTR high
		CLRDTR			= 6,	    // Set DTR low
		RESETDEV		= 7,      // Reset device if possible
		SETBREAK		= 8,      // Set the device break line.
		CLRBREAK		= 9      // Clear the device break line.
	}

	/// <summary>
	/// COM Port Event Flags
	/// </summary>
	[System.CLSCompliant(false)]
	[Flags]
	public enum CommEventFlags : uint
	{
		NONE			= 0x0000,   		// no events to be monitored
		RXCHAR			= 0x0001,   		// any character received
		RXFLAG			= 0x0002,   		// received event character
		TXEMPTY			= 0x0004,   		// transmitt queue empty
		CTS				= 0x0008,   		// CTS changed state
		DSR				= 0x0010,   		// DSR changed state
		RLSD			= 0x0020,   		// RLSD changed state
		BREAK			= 0x0040,   		// BREAK received
		ERR				= 0x0080,   		// line status error occurred
		RING			= 0x0100,   		// ring signal detected
		PERR			= 0x0200,			// printer error
		RX80FULL		= 0x0400,           // receiver buffer 80%  full 
		EVENT1			= 0x0800,           // provider specific event 1
        EVENT2 			= 0x1000,           // provider specific event 2
		POWER			= 0x2000,			// power event
		/// <summary>
		/// ALL is the OR of every flag above it, from 0x0001 through 0x2000.
		/// </summary>
		ALL   			= 0x3FFF    		// all types of events
	}

	[System.CLSCompliant(false)]
	[Flags]
	public enum CommModemStatusFlags : uint
	{
		/// <summary>
		/// Only the bits 0x0010 to 0x0080 are defined; the lower four bits have no name here.
		/// </summary>
		MS_CTS_ON		= 0x0010,
		MS_DSR_ON		= 0x0020,
		MS_RING_ON		= 0x0040,
		MS_RLSD_ON		= 0x0080
	}

	internal enum EventFlags
	{
		/// <summary>
		/// The values 1 to 3 are consecutive and carry no [Flags], unlike the masks above.
		/// </summary>
		EVENT_PULSE = 1,
		EVENT_RESET = 2,
		EVENT_SET = 3
	}
}
