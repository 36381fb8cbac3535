using System;

namespace BasicCard.GenericCards
{
    /// <summary>
    /// The Atr class is a easy to use accessor over the card's ATR.
    /// The ATR is a byte sequence that is read during the card reset.
    /// Every card type is known to use a certain ATR and is thus used to identify a card.
    /// </summary>
    [Serializable()]
    [CLSCompliant(true)]
    public class Atr : ICloneable
    {
        /// <summary>
        /// Contains the card's ATR
        /// </summary>
        protected ByteBuffer atr;

        /// <summary>
        /// Constructor sets the cards ATR
        /// </summary>
        /// <param name="atr">an array containing the card's ATR</param>
        public Atr(byte[] atr)
        {
            // The array goes through ByteBuffer; whether it is copied depends on ByteBuffer.
            this.atr = new ByteBuffer(atr);
        }

        /// <summary>
        /// Returns the ATR's length
        /// </summary>
        /// <value>The length of the ATR in bytes</value>
        public int Length
        {
            get { return atr.Length; }
        }

        /// <summary>
        /// Returns the ATR byte at offset index
        /// </summary>
        /// <returns>byte at offset index of the ATR</returns>
        /// <param name="index">the index offset in the ATR</param>
        /// <exception cref="System.ArgumentException">if index not in [0, length-1]</exception>
        public byte this[int index]
        {
            get { return atr[index]; }
        }

        /// <summary>
        /// Returns a sublist from the ATR starting a index offs with the specified length len
        /// </summary>
        /// <returns>the sublist from the ATR</returns>
        /// <param name="index">the offset for the beginning of the sublist</param>
        /// <param name="length">the length of the sublist.</param>
        /// <exception cref="System.ArgumentException">See the exception, this methods delegates to ByteBuffer.GetBytes </exception>
        public byte[] GetBytes(int index, int length)
        {
            return atr.GetBytes(index, length);
        }

        /// <summary>
        /// Returns the complete ATR
        /// </summary>
        /// <returns>an array containing the ATR</returns>
        public byte[] GetBytes()
        {
            return atr.GetData();
        }

        /// <summary>
        /// Returns if the obj passed and this object are same
        /// </summary>
        /// <returns>true if same</returns>
        public override bool Equals(Object obj)
        {
            // The same instance is equal without comparing the bytes.
            if (this == obj)
                return true;
            if (obj == null)
                return false;

            // IsInstanceOfType lets a subclass object equal a base Atr but not the reverse, so
            // Equals is not symmetric across types.
            return ((this.GetType().IsInstanceOfType(obj))
                    && (this.atr.Equals(((Atr)obj).atr)));
        }

        /// <summary>
        /// Returns the hashcode of the Atr instance
        /// </summary>
        /// <returns>the hashcode associated with the instance</returns>
        public override int GetHashCode()
        {
            // Delegates to the same buffer used by Equals, so equal ATRs give equal hash codes.
            return this.atr.GetHashCode();
        }

        /// <summary>
        /// Converts this ATR to a string representation
        /// </summary>
        public override string ToString()
        {
            return "ATR: " + atr.ToString();
        }


        /// <summary>
        /// Compares the ATR with the bytebuffer passed as argument.
        /// </summary>
        /// <param name="atrBytes">the byte buffer to compare</param>
        /// <returns>true if passed in atrBytes match the ATR</returns>
        public bool Equals(byte[] atrBytes)
        {
            // Compares the raw bytes through ByteBuffer.CompareTo; zero means the bytes match.
            return 0 == atr.CompareTo(atrBytes);
        }

        #region ICloneable Members

        /// <summary>
        /// Creates and returns a copy of this object.
        /// </summary>
        /// <returns>a copy of the object</returns>
        public object Clone()
        {
            // Shallow copy: the clone shares the same ByteBuffer with the original.
            return this.MemberwiseClone();
        }

        #endregion
    }
}
