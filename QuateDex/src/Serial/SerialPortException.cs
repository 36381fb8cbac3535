namespace QuateDex.Serial
{
	/// <summary>
	/// Order matters: values run 0 to 4 from NONE to SPACE, matching Parity in MsComm.
	/// </summary>
	public enum SerialPortParity
	{
		SP_PARITY_NONE,        /* No parity checking */
		SP_PARITY_ODD,         /* Odd parity checking */
		SP_PARITY_EVEN,        /* Even parity checking */
		SP_PARITY_MARK,        /* Mark parity */
		SP_PARITY_SPACE        /* Space parity */
	}

	/// <summary>
	/// SPS_OK is 0; every other member is a failure, numbered by declaration order.
	/// </summary>
	public enum SerialPortStatus
	{
		SPS_OK,				/* No error has occurred */
		SPS_INVALID_COMPORT,	/* The specified COM port does not exist */
		SPS_COMPORT_NOT_SUPPORTED,/* The specified COM port is not supported.*/
														/*	Windows 95/98/ME does not support	COM port above */
													/*  COM9 */
		SPS_TIMED_OUT,		/* The serial port has timed out */
		SPS_OPEN_PORT_ERROR,	/* An error has occurred while attempting */
												  /* to open the serial port */
		SPS_NO_CHAR,		/* No characters */
											/* are available */
		SPS_UNEXPECTED_ERROR,	/* Serial port operation failed due to */
														/* unexpected error */
		SPS_COMPORT_BUSY, /* The serial port is already opened and being */
											/* used by another process */
		SPS_DATA_OVERRUN,	/* A character-buffer overrun has occurred. */
		SPS_PARITY_ERROR  /* The hardware detected a parity error */
	}

	/// <summary>
	/// Values 0, 1, 2 follow declaration order, the same as StopBits in MsComm.
	/// </summary>
	public enum SerialPortStopBits
	{
		SP_STOP_1,         /* 1 stop bit */
		SP_STOP_1_5,       /* 1.5 stop bits */
		SP_STOP_2          /* 2 stop bits */
	}
}
