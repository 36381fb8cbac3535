/*
 * Named wait results and the infinite timeout as unsigned 32-bit values; some names share one
 * value.
 */
using System;

namespace QuateDex.Serial.MsComm
{
	[CLSCompliant(false)]
	public enum APIConstants: uint
	{
		WAIT_OBJECT_0 = 0, 
		WAIT_ABANDONED = 128, // 0x00000080  
		WAIT_ABANDONED_0 = 128, // 0x00000080  
		WAIT_FAILED = 0xFFFFFFFF,
		INFINITE = 0xFFFFFFFF 
	}
}
