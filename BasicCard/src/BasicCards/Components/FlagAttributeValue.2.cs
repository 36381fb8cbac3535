using System;

namespace BasicCard.BasicCards.Components {

    /// <summary>
    /// <para>Flag attribute values.</para>
    /// </summary>
    [CLSCompliant(true)]
    [Flags()]
    [Serializable()]
    public enum FlagAttributeValue {
        /// <summary>Flag value: set</summary>
        Set = (1<<0),

        /// <summary>Flag value: permanent</summary>
        Permanent = (1<<1),

        /// <summary>Flag value: clearOnNewApp</summary>
        ClearOnNewApp = (1<<2),

        /// <summary>Flag value: clearOnCommand</summary>
        ClearOnCommand = (1<<3),
    }
}
