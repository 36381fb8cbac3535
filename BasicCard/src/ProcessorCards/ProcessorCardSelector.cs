/*
 * Accepts a card only when the ATR obtained through the inherited GetCardATR is a ProcessorCardAtr
 * instance; the pattern-and-mask comparison of the base class is not used. Before the ATR is read,
 * a reader whose detected card type is Other has its CardType set to Processor, so the check
 * changes the reader's state. A CommsException raised during detection or reading counts as no
 * processor card.
 */
using System;
using BasicCard.GenericCards;
using BasicCard.Terminals;

namespace BasicCard.ProcessorCards
{
    /// <summary>
    /// Default selector for Processor cards and other ISO 7816 contact cards.
    /// </summary>
    /// <remarks>
    /// See <c>ProcessorCardAtr</c>, <c>AtrCardSelector</c> and <c>ICardSelector</c>
    /// </remarks>
    [CLSCompliant(true),Serializable]
    public class ProcessorCardSelector:AtrCardSelector
    {
        /// <summary>
        /// Chains to the base parameterless constructor, leaving atr and mask null; they play no
        /// part because WantThisCard is overridden.
        /// </summary>
        public ProcessorCardSelector()
        {}

        /// <summary>
        /// Method processes the card reader and checks whether a processor card is present.
        /// </summary>
        /// <remarks>
        /// Returns the card's ATR if it is a ProcessorCardAtr; otherwise null.
        /// </remarks>
        protected ProcessorCardAtr GetProcessorCardAtr(ICardReader reader)
        {         
            try
            {
                // need to detect the cardtype
                if (CardType.Other == reader.DetectCardType())                
                    reader.CardType = CardType.Processor;
              
                // GetCardATR is virtual, so an override in a subclass decides which ATR is
                // type-tested here.
                Atr atr = GetCardATR(reader);
             
                // if we have a generic processor card return its ATR
                if (typeof (ProcessorCardAtr).IsInstanceOfType(atr))
                {                       	
                    ProcessorCardAtr pAtr;                                             
                    pAtr = (ProcessorCardAtr) atr;

                    byte[] hist_bytes = pAtr.HistoricalBytes;

                    // The ATR object is returned as the same instance, only cast, so callers can
                    // read its processor-card fields.
                    return pAtr;                    
                }
            }        
            catch(CommsException )
            {                    
                return null;
            }

            return null;
        }


        /// <summary>
        /// Method processes the card reader and checks whether a processor card is present.
        /// </summary>
        /// <remarks>
        /// The card is wanted if its ATR is a ProcessorCardAtr.
        /// </remarks>
        public override bool WantThisCard(ICardReader reader)
        {
            ProcessorCardAtr pAtr = GetProcessorCardAtr(reader);

            // Any ATR that is not a ProcessorCardAtr, a null ATR, or a communication failure all
            // give false.
            return (null != pAtr);
        }
    }
}
