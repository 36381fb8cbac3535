using System;

namespace BasicCard.BasicCards.Components {

    /// <summary>
    /// <para>Component types.</para>
    /// </summary>
    [CLSCompliant(true)]
    [Serializable()]
    public enum ComponentType
    {
        /// <summary>Component Unknown</summary>
        Unknown = -1,

        /// <summary>Component File</summary>
        File = 0x10,

        /// <summary>Component Acr</summary>
        Acr = 0x20,

        /// <summary>Component Privilege</summary>
        Privilege = 0x30,
        /// <summary>Component Flag</summary>
        Flag = 0x40,

        /// <summary>Component Key</summary>
        Key = 0x70,
    }
}
