/*
 * Mutable value holding three independent flags about a reader's card: present, available for a
 * shared connection and available for an exclusive connection. Copying goes through Assign, which
 * the copy constructor also uses, or through Clone. Equality and the hash code are both computed
 * from the same three flags, so equal statuses hash alike.
 */
using System;

namespace BasicCard.Terminals
{
    /**
     * Provides information about the status of a {@link CardReader}
     */
    [Serializable]
    [CLSCompliant(true)]
    public class CardReaderStatus : ICloneable
    {
        /**
         * Flag to indicate whether a smart card is in the smart card reader.
         */
        private bool cardInReader = false;

        /**
         * Flag to indicate whether a connection can be established to a smart card in shared mode.
         */
        private bool cardAvailableShared = false;

        /**
         * Flag to indicate whether a connection can be established to a smart card in exclusive mode.
         */
        private bool cardAvailableExclusive = false;

        /**
         * Creates a new CardReaderStatus.
         */
        public CardReaderStatus()
        {
        }

        /**
         * Creates a new CardReaderStatus from an existing instance.
         */
        public CardReaderStatus(CardReaderStatus copy)
        {
            // A null copy throws NullReferenceException from Assign.
            this.Assign(copy);
        }

        public bool CardAvailableExclusive
        {
            get
            {
                return cardAvailableExclusive;
            }
            set
            {
                cardAvailableExclusive = value;
            }
        }
        
        public bool CardAvailableShared
        {
            get
            {
                return cardAvailableShared;
            }
            set
            {
                cardAvailableShared = value;
            }
        }
        
        public bool CardInReader
        {
            get
            {
                return cardInReader;
            }
            set
            {
                cardInReader = value;
            }
        }

        public void Assign(CardReaderStatus copy)
        {
            this.cardInReader = copy.cardInReader;
            this.cardAvailableShared = copy.cardAvailableShared;
            this.cardAvailableExclusive = copy.cardAvailableExclusive;
        }

        /// <summary>
        /// Compares only the three flags; unlike the object overload, a null argument throws
        /// NullReferenceException.
        /// </summary>
        public bool Equals(CardReaderStatus comp)
        {
            return (cardInReader == comp.cardInReader &&
                    cardAvailableShared == comp.cardAvailableShared &&
                    cardAvailableExclusive == comp.cardAvailableExclusive);
        }

        /** <summary>Indicates whether the specified object is equal to this card reader status
        * Two instances are equal if their public properties are the same
        * </summary>*/
        public override bool Equals(Object obj)
        {
            // Short-cut on reference identity; this class defines no operator ==, so this compares
            // references.
            if (this == obj)
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            // obj passes when it is of this instance's runtime type or a subclass of it, and then
            // the flag comparison decides.
            return (GetType().IsInstanceOfType(obj) && Equals((CardReaderStatus)obj));
        }

        /**
         * <summary>Get the hash code</summary>
         */
        public override int GetHashCode()
        {
            // Each flag sets its own bit, giving values from 0 to 7; e.g. a card that is present
            // and available shared gives 1 | 2 = 3.
            int hashcode = 0;
            if (cardInReader)
            {
                hashcode |= 1;
            }
            if (cardAvailableShared)
            {
                hashcode |= 2;
            }
            if (cardAvailableExclusive)
            {
                hashcode |= 4;
            }

            return (hashcode);
        }

        public Object Clone()
        {
            // All fields are bools, so the shallow copy is fully independent of the original.
            return this.MemberwiseClone();
        }
    }
}
