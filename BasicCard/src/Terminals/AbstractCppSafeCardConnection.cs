/*
 * Abstract base for card connections that leaves every ICardConnection member to subclasses. It
 * adds one concrete method, Dispose(bool), which forwards to the abstract CppDispose so that a
 * caller can choose whether the card is powered down on disconnect.
 */
using System.Threading;
using BasicCard.GenericCards;

namespace BasicCard.Terminals
{
    /*****************************************************************************
    *
    *  AbstractCppSafeCardConnection
    * 
    *  Base class for card connections backed by native code.
    * 
    *  - Support for non-recoverably disconnecting a card in the Dispose method
    ***************************************************************************/  
    public abstract class AbstractCppSafeCardConnection : ICardConnection
    {           
        /*******************************   CppDispose   ***************************/
        /**
         *  CppDispose closes the connection according to the powerDown 
         *  flag. 
         */
        public 
        abstract 
        void 
        CppDispose(
                    bool powerDown  // Power down the card on disconnect?
                   );
        
        /********************   public properties   *****************************/
        
        public abstract ICardReader CardReader
        {
            get;
        }

        /**************   Base-Class interface Method Implementation   **********************/
        public abstract BasicCard.GenericCards.Atr Atr
        {
            get;
        }

        public abstract bool Pulled
        {
            get;
        }
        
        public abstract bool Shared
        {
            get;
        }
        
        public abstract bool Locked
        {
            get;
        }

        /// <summary>
        /// The parameterless Dispose is separate from Dispose(bool); only the latter routes through
        /// CppDispose, so each subclass decides what the plain form does.
        /// </summary>
        public abstract void Dispose();

        public abstract void Reset(bool coldreset);
        
        public abstract void Reset();
        
        public abstract void Lock();
        
        public abstract void Unlock();

        /***************        Own public  implementations   *************************/
        
        /** Dispose the connction (not the card, but BasicCard-
         *  connection-object. Intended for device-driver independent usage.
         **/
        public
        void
        Dispose(
                bool powerDown
            )
        {
            // Pure forwarding: all disconnect behaviour, including what powerDown does, lives in
            // the subclass's CppDispose.
            CppDispose(powerDown);
        }

    }
}
