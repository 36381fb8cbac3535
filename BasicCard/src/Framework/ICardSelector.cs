using System;
using BasicCard.Terminals;

namespace BasicCard.Framework {

    /// <summary>
    /// <para>A selection strategy for card event observers.</para>
    /// </summary>
    [CLSCompliant(true)]
    public interface ICardSelector
    {
        /// <summary>
        /// <para>Test if this is a card that is of interest to the observer
        /// utilising this selection strategy..</para>
        /// <para>The standard implementation of this interface PcscCardSelector,
        /// builds on the services provided in the platform interface 
        /// BasicCard.Terminals.ICardReader. In particular the fields detected,
        /// tested, and in-use are tested for an appropriate status.</para>
        /// <para>The card's detected availability is determined by polling the
        /// status of the card reader as represented in the PCSC system.</para>
        /// <para>The availability of the card for sharing is determined by
        /// attempting to connect in the requested manner.</para>
        /// <param name="reader">A ICardReader interface from BasicCard.Terminals
        /// representing the reader, and the card in the reader.
        /// </param>
        /// </summary>
        bool WantThisCard(ICardReader reader);

        /// <summary>
        /// <para>A test to see if this selector can select cards to observer
        /// if they can be shared.</para>
        /// <para>If this is true, then WantThisCard is expected to check that
        /// a connection can be made to the reader.</para>
        /// <para>If this is false, then WantThisCard is expected to check that
        /// a connection can be made to the reader using a shared connection
        /// to avoid fouling up processing elsewhere in the system that
        /// expects to use the same card exclusively.</para>
        /// </summary>
        bool CanShare { get; }
    }
}
