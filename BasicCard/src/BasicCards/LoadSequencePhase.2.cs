using System;

namespace BasicCard.BasicCards {

    /// <summary>
    /// <para>Load Sequence Phase Value: Parameter to LoadSequence command</para>
    /// </summary>
    [Serializable]
    [CLSCompliant(true)]
    public enum LoadSequencePhase
    {
        /// <summary>Start phase.</summary>
        Start = 0x01,
        /// <summary>End phase.</summary>
        End = 0x02,
        /// <summary>Abort phase.</summary>
        Abort = 0x03,
    }
}
