/*
 * Wraps the answer-to-reset bytes of a card in a ByteBuffer and exposes them read-only by index,
 * by byte range or as a whole. Equality against another Atr, equality against a raw byte array,
 * hashing and text output are all delegated to that one buffer. As a result, two Atr objects
 * holding the same bytes compare equal and produce the same hash. No state other than the buffer
 * is kept.
 */
using System;

namespace BasicCard.GenericCards {
	/// <summary>
	/// Container for the bytes of an Answer to Reset of a smart card.
	/// </summary>
	/// <remarks>
    /// <para>
    /// <para>This object can be applied to 
    /// <see cref="ICardSelector.ByAtr(Atr)">
    /// ICardSelector.ByAtr()</see>.
    /// </para>
    /// It also appears as a return value of 
    ///  <see cref="ICardInterface.PowerUp()"/>.
    /// </para>
    /// <para>
    /// You may use this object to identify a special
    /// smart card. Please note this is not a reliable
    /// source to detect a special type of card, as ATR-data
    /// may look alike for different card types sometimes.
    /// </para>
    /// </remarks>
    [Serializable]
    [System.CLSCompliant(true)]
    public class Atr : ICloneable {
		/// <summary>
		/// Byte content of ATR.
		/// </summary>
        protected ByteBuffer atr;

		/// <summary>
		/// Creates a new ATR-Container from byte array
		/// </summary>
		/// <param name="atr"></param>
		public Atr(Byte[] atr) {
			// Every accessor below reads through this buffer, and nothing else is stored.
			this.atr = new ByteBuffer(atr);
		}

		/// <summary>
		/// Length of card's ATR.
		/// </summary>
        public Int32 Length {
			get { return atr.Length; }
		}

		/// <summary>
		/// Read value from array
		/// </summary>
		/// <param name="index">Byte position starting with index 0.</param>
		/// <returns>Value</returns>
        public byte this[int index] {
            get {
				return atr[index];
            }
        }
		/// <summary>
		/// Get a specific ATR area.
		/// </summary>
		/// <param name="index">Byte position starting with index 0.</param>
		/// <param name="length">Number of bytes.</param>
		public Byte[] GetBytes (int index, int length) {
			return atr.GetBytes(index, length);
		}

		/// <summary>Get ATR bytes.</summary>
		public Byte[] GetBytes () {
			return atr.GetData();
		}

		/// <summary>
		/// Retrieves true if the passed object is an ATR with equal content.
		/// </summary>
		/// <param name="obj">The object to compare with.</param>
		/// <returns>True if equal.</returns>
		/// <seealso cref="System.Object.Equals(object)" />
        public override bool Equals(object obj) {
            // Reference equality returns early without comparing bytes.
            if (this == obj)
                return true;
            if (obj == null)
                return false;
            // IsInstanceOfType accepts obj only when it is of this object's runtime type or a type
            // derived from it; only then are the two buffers compared.
            return GetType().IsInstanceOfType(obj) && (atr.Equals( ((Atr)obj).atr ));
        }

        /// <summary>
        /// The hash code of this object is identical with the ATR hash.
        /// </summary>
        public override int GetHashCode () {
            return atr.GetHashCode ();
        }

        /// <summary>
        /// Retrieves the string representing ATR bytes as byte hex values.
        /// </summary>
        public override string ToString () {
            return "ATR: " + atr.ToString ();
        }


		/// <summary>
		/// Retrieves true of passed parameter is equal to ATR content.
		/// </summary>
		/// <param name="atrBytes"></param>
		public bool Equals (byte[] atrBytes) {
			// Compares raw bytes against the buffer and returns true only when
			// ByteBuffer.CompareTo reports zero.
			return 0 == atr.CompareTo (atrBytes);
		}

        /// <summary> 
        /// Makes a shallow copy of this object.
        /// </summary> 
        public object Clone() {
            // MemberwiseClone copies the field reference, so the clone and this object share one
            // ByteBuffer.
            return this.MemberwiseClone();
        }
    }
}
