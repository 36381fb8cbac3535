/*
 * Open-mode values pack three fields: sharing in bits 0–1, access in bits 2–3, and a mode value in
 * bits 4–6.
 */
using System;

namespace BasicCard.BasicCards.FileSys {

    /// <summary>
    /// <para>File Open Mode.</para>
    /// </summary>
    [Serializable()]
    [CLSCompliant(true)]
    [Flags()]
    public enum BasicCardFileOpenMode {

        ShareShared = 0x00,
        ShareReadLocked = 0x01,
        ShareWiteLocked = 0x02,
        /// <summary>
        /// ShareLocked is ShareReadLocked | ShareWiteLocked (0x01 | 0x02).
        /// </summary>
        ShareLocked = 0x03,

        /// <summary>
        /// Mode values share bits, e.g. ModeAppend 0x60 = ModeBinary 0x20 | ModeOutput 0x40, so a
        /// bit test for one mode also matches others.
        /// </summary>
        ModeAppend = 0x60,
        ModeBinary = 0x20,
        ModeInput = 0x30,
        ModeOutput = 0x40,

        ModeRandom = 0x50,

        AccessRead = 0x04,
        AccessWrite = 0x08,
        /// <summary>
        /// AccessReadWrite is AccessRead | AccessWrite (0x04 | 0x08).
        /// </summary>
        AccessReadWrite = 0x0C,
    }
}
