/*
 * Decides whether the card in a reader is accepted by comparing its answer-to-reset bytes with a
 * stored pattern under a stored mask. WantThisCard fetches the card's ATR through the overridable
 * GetCardATR. For each card byte it XORs the pattern byte at the same index and ANDs the mask
 * byte, and any nonzero result rejects the card. Subclasses can change where the ATR comes from by
 * overriding GetCardATR, or start with no pattern through the protected parameterless constructor.
 * A CommsException raised while reading the ATR counts as a rejection.
 */
using System;
using BasicCard.Framework;
using BasicCard.Terminals;

namespace BasicCard.GenericCards
{
    /// <summary> Abstract base class for card selectors that use a card's ATR to select the coresponding card object.
    /// </summary>
    /// <remarks>
    /// <para>
    ///  The AtrCardSelector class resolves a card service for a smartcard by using the card's ATR. The card
    ///  will be accepted by the service resolver, when the wanted bits(depending on the mask)
    ///  of the ATR byte array are equal.
    /// </para>
    /// <para>
    /// The implementation of <c>WantThisCard</c> decides if the card with the <c>ICardReader</c>
    /// is compatible with this <c>ICardSelector</c> (and thereby with the serviceability of the
    /// provided object).
    /// </para>
    /// <para>
    /// Clients typically extend this class and override the card ATR access method. Test the ATR
    /// of the passed <c>ICardReader</c> according to the masked values of the constructed smartcard ATR.
    /// </para>
    /// </remarks>
    /// <example>
    ///     <code>
    ///     AtrCardSelector selector = new AtrCardSelector(
    ///         new byte[] { 0x3A, 0x85, 0x80, 0x1F, 0xC7, 0x80, 0x31, 0x80, 0x65, 0x81, 0x04, 0x76, 0x01, 0x80, 0x12, 0xFF,
    ///                      0x81, 0x80, 0x3B, 0x77, 0x9B }, // atr
    ///         new byte[] { 0xFF, 0x00, 0xFF, 0x00, 0x00, 0x00, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00,
    ///                      0x00, 0x00, 0x00, 0x00, 0xFF, 0xFF, 0x00 }); // mask
    ///
    ///     // card reader is a reference to a card reader that will test the smartcard plugged in.
    ///     bool wanted = selector.WantThisCard(cardReader);
    ///     </code>
    /// </example>
    /// <seealso cref="IApp"/>
    /// <seealso cref="ICardSelector"/>
    [CLSCompliant(true), Serializable]
    public class AtrCardSelector : ICardSelector
    {
        /// <summary> Customized ATR byte array
        /// </summary>
        protected internal byte[] atr;

        /// <summary>mask byte array 
        /// </summary>
        protected internal byte[] mask;

        /// <summary>Constructor that creates card selector for class <c>atr</c> and bitmask <c>mask</c>.
        /// </summary>
        /// <param name="atr">
        /// The ATR bytes
        /// </param>
        /// <param name="mask">
        /// Bitmask
        /// </param>
        public AtrCardSelector(byte[] atr, byte[] mask)
        {
            // Both arrays are kept as the references passed in. A null atr makes every card
            // acceptable, and a null mask compares every bit of every byte.
            this.atr = atr;
            this.mask = mask;
        }

        /// <summary>
        /// Both arrays stay null, so the inherited WantThisCard accepts any card until a subclass
        /// sets atr.
        /// </summary>
        protected AtrCardSelector()
        {
            atr = null;
            mask = null;
        }

        /// <summary> Gets card compatibility with class specified by <c>atr</c> and bitmask <c>mask</c>.
        /// </summary>
        /// <returns> 
        /// true if the card is accepted by this card service selector and service resolution succeded for the given object.
        /// </returns>
        /// <param name="reader"> 
        /// ICardReader a plugged smartcard that will be checked
        /// </param>
        public virtual bool WantThisCard(ICardReader reader)
        {
            // no atr no selection is necessary
            if (atr == null)
            {
                // With no pattern there is nothing to compare, so the card is wanted without its
                // ATR ever being read.
                return true;
            }
            try
            {
                // get the actual card ATR.
                Atr cardATR = GetCardATR(reader);

                if (cardATR != null)
                {
                    byte[] a = cardATR.GetBytes();

                    // no atr
                    if (a == null || a.Length == 0)
                    {
                        // An empty ATR is rejected here; without this check the loop below would
                        // run zero times and accept it.
                        return false;
                    }

                    byte i;
                    // The loop walks the card's ATR, not the pattern; pattern bytes beyond the
                    // card's length are checked after it.
                    for (int j = 0; j < a.Length; j++)
                    {
                        i = a[j]; //A is the atr of the actual plugged smartcard

                        //if more bytes in cards ATR than in defined atr, use this extra...
                        if (atr.Length > j)
                        {
                            // Card bytes past the end of the pattern are not XORed, so they must
                            // be zero wherever the mask covers them. For example, with pattern
                            // {0x3B} and no mask, a card {0x3B, 0x00} matches but {0x3B, 0x01}
                            // does not.
                            i ^= atr[j]; // atr  = class atr  = B
                        }
                        if (mask != null && mask.Length > j)
                        {
                            // Worked example: card byte 0x3B against pattern 0x3A gives 0x01.
                            // Under mask 0xFE that becomes 0 and the byte matches; under mask 0xFF
                            // it stays 1 and the card is rejected.
                            i &= mask[j]; // and mask
                        }
                        else
                        {
                            // Where the mask is null or too short, every bit is compared; ANDing
                            // with 0xFF leaves the byte unchanged.
                            i &= 0xFF;
                        }
                        if (i != 0)
                        // if is 1 , still some difference so stop here
                        {
                            // The first differing bit that the mask does not hide rejects the
                            // card; the remaining bytes are not examined.
                            return false;
                        }
                    }

                    // same bits card detected 
                    for (int k = a.Length; k < atr.Length; k++)
                    {
                        // A missing card byte fails wherever the mask compares any of its bits.
                        if (mask == null || mask.Length <= k || mask[k] != 0)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                // A null ATR from GetCardATR is treated as no matching card.
                return false;
            }
            catch (CommsException)
            {
                // error, no compatible card detected
                return false;
            }
        }

        /// <summary>
        /// True if shareable; otherwise
        /// should return false. This provides a little quicker way
        /// to check if an object is shareable without needing to
        /// construct an object.
        /// </summary>
        /// <returns> true if this implementing class supports shareable objects thus
        /// being able to switch between read-only and read-write mode. </returns>
        public virtual bool CanShare
        {
            // The base class always reports shareable; subclasses may override.
            get { return true; }
        }

        /// <summary>
        /// Provides an overloaded place to override what ATR will be used to determine
        /// the type of card present in the reader.
        /// </summary>
        /// <param name="reader">The card reader object to get the ATR from.</param>
        /// <returns>The ATR object.</returns>
        protected virtual Atr GetCardATR(ICardReader reader)
        {
            // The default source is the reader's Atr property. Subclasses that override this also
            // change what WantThisCard compares.
            Atr cardATR = reader.Atr;
            return cardATR;
        }
    }
}
