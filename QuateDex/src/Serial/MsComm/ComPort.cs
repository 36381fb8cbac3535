using System;
using System.Runtime.InteropServices;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;
using System.ComponentModel.Design.Serialization;
using Microsoft.Win32.SafeHandles;

namespace QuateDex.Serial.MsComm
{
	/// <summary>
	/// Bit flags for a comm event mask; combine with |, and ALL sets every bit from RXCHAR to
	/// POWER.
	/// </summary>
	[CLSCompliant(false)]
	[Flags]
	public enum CommEventFlags: uint
	{
		NONE			= 0x0000,		/* No events wanted	*/
		RXCHAR		= 0x0001,		/* Received a char		*/
		RXFLAG		= 0x0002,		/* Received defined char		*/
		TXEMPTY		= 0x0004,		/* Transmit Queue Empty				*/
		CTS				= 0x0008,		/* CTS changed state					*/
		DSR				= 0x0010,		/* DSR changed state					*/
		RLSD			= 0x0020,		/* RLSD changed state					*/
		BREAK			= 0x0040,		/* BREAK received							*/
		ERR				= 0x0080,		/* Line status error occurred	*/
		RING			= 0x0100,		/* Ring signal detected				*/
		PERR			= 0x0200,		/* Printer error occured				*/
		RX80FULL	= 0x0400,		/* Receive buffer is 80 percent full	*/
		EVENT1		= 0x0800,		/* Provider specific event 1	*/
		EVENT2		= 0x1000,		/* Provider specific event 2	*/
		POWER			= 0x2000,		/*	Power Event								*/
		ALL = RXCHAR | RXFLAG | TXEMPTY | CTS | DSR |
				 RLSD | BREAK | ERR | RING | PERR | 
				 RX80FULL | EVENT1 | EVENT2 | POWER
	}

	/// <summary>
	/// Bits may be set together; test each with &amp;, not ==. No member is 0, so no error reads as
	/// an undefined value.
	/// </summary>
	[CLSCompliant(false)]
	[Flags]
	public enum CommErrorFlags: uint
	{
		RXOVER    = 0x0001,   /* receive queue overflow	*/
		OVERRUN   = 0x0002,   /* receive hardware overrun	*/
		RXPARITY  = 0x0004,   /* receive parity error	*/
		FRAME     = 0x0008,   /* receive	framing error */
		BREAK     = 0x0010,   /* break detected 	*/
		TXFULL    = 0x0100,   /* TX queue is full	*/
		PTO    		= 0x0200,   /* LPTx Timeout		*/
		IOE       = 0x0400,   /* LPTx I/O Error			*/
		DNS    		= 0x0800,   /* LPTx Device not selected	*/
		OOP       = 0x1000,   /* LPTx Out-Of-Paper	*/
		MODE      = 0x8000,    /* requested mode unsuported */
	}

	public enum StopBits
	{
		one,
		onePointFive,
		two
	}

	/// <summary>
	/// Bits are set while the matching modem line is active and can be combined.
	/// </summary>
	[CLSCompliant(false)]
	[Flags]
	public enum CommModemStatusFlags: uint
	{
		MS_CTS_ON = 0x0010,
		MS_DSR_ON = 0x0020,
		MS_RING_ON = 0x0040,
		MS_RLSD_ON = 0x0080
	}

	/// <summary>
	/// Escape function codes numbered 1 to 9 with no gaps; 0 is not a valid member.
	/// </summary>
	[CLSCompliant(false)]
	public enum CommEscapes: uint
	{
		SETXOFF = 1,
		SETXON = 2,
		SETRTS = 3,                  /* Must transmit immediately and not wait for RTS */
		CLRRTS = 4,
		SETDTR = 5,
		CLRDTR = 6,
		RESETDEV = 7,
		SETBREAK = 8,                /* NOTE: Causes transmission to cease for TX specified time */
		CLRBREAK = 9 
	}

	/// <summary>
	/// Order gives values 0 to 3; toggle exists only for RTS, so this list differs from
	/// DTRControlFlows.
	/// </summary>
	public enum RTSControlFlows
	{
		disable,
		enable,
		handshake,
		toggle
	}

	public enum DTRControlFlows
	{
		disable,
		enable,
		handshake
	}

	public enum Handshake
	{
		none,
		XonXoff,
		CtsRts,
		DsrDtr
	}

	public enum Parity
	{
		none,
		odd,
		even,
		mark,
		space
	}
}
