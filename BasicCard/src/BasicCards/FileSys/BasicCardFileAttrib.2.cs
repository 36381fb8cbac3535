using System;

namespace BasicCard.BasicCards.FileSys {

    /// <summary>
    /// <para>File Attribute</para>
    /// </summary>
    [Serializable()]
    [CLSCompliant(true)]
    [Flags()]
    public enum BasicCardFileAttrib {
        /// <summary>file</summary>
        File = 0x40,
        /// <summary>file directory</summary>
        Dir = 0x40|0x10,
    }
}
