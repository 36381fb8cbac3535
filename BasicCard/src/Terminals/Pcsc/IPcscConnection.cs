/*
 * Extends the processor-card connection with PC/SC-level operations: detaching and reattaching
 * with SCard share and disposition values, unlocking with a disposition, a settable preferred
 * protocol and the raw card handle. Being internal, it can only be implemented or called inside
 * this assembly.
 */
using System;
using BasicCard.Terminals;
using QuateDex.Native;


namespace BasicCard.Terminals.Pcsc
{

	/// <summary>
	/// Specialisation of the <see cref="IProcessorCardConnection" /> interface, which
	/// provides an API equivalent to SCardLock and SCardDisconnect.
	/// </summary>
	internal interface IPcscConnection : IProcessorCardConnection
	{
		void Detach(SCard.SCardDisposition disposition);
		void ReAttach(SCard.SCardShare share, SCard.SCardDisposition init);
		void Unlock(SCard.SCardDisposition disposition);
		
		int PreferedProtocol { get; set; }
		IntPtr HScard { get; } 
	}
}
