using System;
using BasicCard.Terminals;

namespace BasicCard.Terminals.Pcsc {
    using SCardDisposition = QuateDex.Native.SCard.SCardDisposition;
    using SCardShare = QuateDex.Native.SCard.SCardShare;

    /// <summary>
    /// <para>PCSC Interface.</para>
    /// <para>Extension for a PC/SC connection.</para>
    /// </summary>
    [CLSCompliant(true)]
    public interface IPcscConnection : IProcessorCardConnection
    {
         /// <summary>
        /// <para>Get the native HScard handle of this connection to a card.</para>
        /// </summary>
	    IntPtr HScard {
            // Native PC/SC card handle. It is owned by this connection and becomes invalid after
            // Detach or Dispose.
            get;
        }

        /// <summary>
        /// <para>Detach this connection from the HScard.</para>
        /// <param name="disposition">method to use to detach the card.</param>
        /// <para>Closes the connection to the card, but leaves the card available
        /// for connection from other users.</para>
        /// </summary>
	    void Detach(SCardDisposition disposition);

        /// <summary>
        /// <para>Re-Attach this connection to the HScard.</para>
        /// <param name="share">The degree of sharing to request for the connection
        /// </param>
        /// <param name="init">Instructions to use to re-attach the card.</param>
        /// <para>Refreshes the connection to the card after its connection had been
        /// detach for a period of time.</para>
        /// <para>A card might have been detach, and then reset if it were to be
        /// Re-Attached.</para>
        /// </summary>
	    void ReAttach(SCardShare share, SCardDisposition init);
	
        /// <summary>
        /// <para>Unlock a card, and detach from it.</para>
        /// <param name="disposition">The direction as to how to dispose of the
        /// card.</param>
        /// </summary>
	    void Unlock(SCardDisposition disposition);
    }
}
