/*
 * Byte-sized flag bits for virtual reader messages. Telegram and Uninterrupted can be combined as
 * 0x03.
 */
using System;

namespace BasicCard.Terminals.VirtRdr
{
	[Flags]
	enum MessageFlags : byte
	{
		NoFlags		= 0x00,
		Telegram	= 0x01,
		Uninterrupted 	= 0x02,
		ReplyRequested	= 0x04,
		NoReply		= NoFlags,
	}
}
