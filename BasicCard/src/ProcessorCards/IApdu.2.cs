using System;

namespace BasicCard.ProcessorCards {

    /// <summary>
    /// <para>An IApdu interface represents the basic services of a piece of data.
    /// While it is an APDU in our domain, the class here need not be APDU alone,
    /// since other protocols also make use of APDUs or APDU like data types.
    /// Since this is primarily a processor card related class, it is placed in
    /// the BasicCard.ProcessorCards name space.
    /// </para>
    /// </summary>
    [CLSCompliant(true)]
    public interface IApdu {

        /// <summary>
        /// <para>Access a single byte from the APDU by index.</para>
        /// <para>In general an APDU should act like an array of bytes. This
        /// property of the interface provides access to the APDU array as if it
        /// were an array of bytes.</para>
        /// </summary>
        byte this[int index] {
            // Index range is 0 to Length-1.
            get;
        }

        /// <summary>
        /// <para>Returns the length of the data held by this object.</para>
        /// <para>This method of the interface tells the number of valid bytes
        /// that this object holds and may advertise in an array.</para>
        /// </summary>
        int Length {
            // Counts only the valid bytes, which may be fewer than any backing storage.
            get;
        }

        /// <summary>
        /// <para>Returns a copy of the data in this object.</para>
        /// <para>The size of the returned array is always Length.</para>
        /// </summary>
        byte[] Data {
            // Must return a copy of exactly Length bytes, so callers may change it freely.
            get;
        }

    }
}
