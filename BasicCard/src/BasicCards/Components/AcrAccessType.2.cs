using System;

namespace BasicCard.BasicCards.Components {

    /// <summary>
    /// <para>Acr access type values to be used on an Acr.</para>
    /// </summary>
    [Serializable()]
    [CLSCompliant(true)]
    [Flags()]
    public enum AcrAccessType : int {

        /// <summary>Acr access type: read.</summary>
        Read = 1<<0,

        /// <summary>Acr access type: write.</summary>
        Write = 1<<1,

        /// <summary>Acr access type: execute.</summary>
        Execute = 1<<2,

        /// <summary>Acr access type: delete.</summary>
        Delete = 1<<3,

        /// <summary>Acr access type: grant.</summary>
        Grant = 1<<4,
    }
}
