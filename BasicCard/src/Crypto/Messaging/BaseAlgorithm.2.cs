using System;

namespace BasicCard.Crypto.Messaging {

    /// <summary>
    /// <para>Encapsulates the core block cipher algorithm to use in an
    /// encryption method. The actual algorithm used will take into account
    /// the size and type of the key. This may result in a stronger algorithm
    /// being used if appropriate. E.g. If Des is specified, but a key of
    /// 16 bytes is supplied, then triple Des ede2 is actually used.</para>
    /// </summary>
    [Serializable]
    [CLSCompliant(true)]
    public enum BaseAlgorithm
    {
        /// <summary>Base Algorithm Aes</summary>
        Aes = 0,
        /// <summary>Base Algorithm Des</summary>
        Des = 1,
        /// <summary>Base Algorithm Triple Des</summary>
        TripleDes = 2,
    }
}
