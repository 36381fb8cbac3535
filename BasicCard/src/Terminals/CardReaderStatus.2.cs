using System;

using QuateDex.Native;

namespace BasicCard.Terminals {
    /// <summary>
    /// <para>Track the status of a card reader.</para>
    /// </summary>
    [CLSCompliant(true)]
    [Serializable()]
    public class CardReaderStatus : System.ICloneable {

        /// <summary>
        /// <para>Default constructor.</para>
        /// </summary>
        public CardReaderStatus()
        {
        }

        /// <summary>
        /// <para>Copy constructor.</para>
        /// </summary>
        /// <param name="copy">object to copy</param>
        public CardReaderStatus(CardReaderStatus copy) {
            // Delegates to Assign, so a null copy throws NullReferenceException rather than giving
            // a default status.
            Assign(copy);
        }

        /// <summary>
        /// <para>Indicate if a card is available exclusively.</para>
        /// </summary>
        public bool CardAvailableExclusive {
            get {
                return cardAvailableExclusive;
            }
            set {
                cardAvailableExclusive = value;
            }
        }

        /// <summary>
        /// <para>Indicate if a card is available shared.</para>
        /// </summary>
        public bool CardAvailableShared {
            get {
                return cardAvailableShared;
            }
            set {
                cardAvailableShared = value;
            }
        }

        /// <summary>
        /// <para>Indicate if a card is in the reader.</para>
        /// </summary>
        public bool CardInReader {
            get {
                return cardInReader;
            }
            set {
                cardInReader = value;
            }
        }

        /// <summary>
        /// <para>Assign an object of this type in place.</para>
        /// <param name="copy">object to assign from</param>
        /// </summary>
        public void Assign(CardReaderStatus copy) {
            // Copies all three flags; a new field must be added here, in both Equals overloads and
            // in GetHashCode, or copies and comparisons silently ignore it.
            cardInReader = copy.cardInReader;
            cardAvailableShared = copy.cardAvailableShared;
            cardAvailableExclusive = copy.cardAvailableExclusive;
        }

        /// <summary>
        /// <para>Compare two objects of this type.</para>
        /// <param name="comp">Object to compare this object with.</param>
        /// </summary>
        public bool Equals(CardReaderStatus comp) {
            // Value equality over the three flags only. A null argument throws, because comp is
            // dereferenced without a check.
            return   cardInReader == comp.cardInReader
                &&    cardAvailableShared == comp.cardAvailableShared
                &&    cardAvailableExclusive == comp.cardAvailableExclusive;
        }

        /// <summary>
        /// <para>Compare two objects of type.</para>
        /// <param name="obj">Object to compare this object with.</param>
        /// </summary>
        public override bool Equals(object obj) {
            if ((object)this == obj) return true;
            if (obj == null) return false;
            // IsInstanceOfType accepts subclasses of this instance's runtime type, so a.Equals(b)
            // can differ from b.Equals(a) when a subclass is involved.
            return (this.GetType().IsInstanceOfType(obj)
                && Equals((CardReaderStatus)obj));
        }

        /// <summary>
        /// <para>Generate a hashcode from the object's state.</para>
        /// </summary>
        public override int GetHashCode() {
            // Each flag owns one bit, so the eight possible states hash to the distinct values 0
            // to 7. For example, in reader and shared gives 0x01 | 0x02 = 3.
            int result = 0;
            if (cardInReader) result |= 0x01;
            if (cardAvailableShared) result |= 0x02;
            if (cardAvailableExclusive) result |= 0x04;
            return result;
		}
		
		// ICloneable

        /// <summary>
        /// <para>Return a copy of this object.</para>
        /// </summary>
        public object Clone() {
            // Only bool fields, so a shallow copy is a full independent copy.
            return MemberwiseClone();
        }

        private bool    cardInReader;
        private bool    cardAvailableShared;
        private bool    cardAvailableExclusive;
    }
}
