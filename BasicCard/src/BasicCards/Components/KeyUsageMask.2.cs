using System;

namespace BasicCard.BasicCards.Components {

    /// <summary>
    /// <para>Encapsulates the uses which may legitimately be made using
    /// a key.</para>
    /// </summary>
    [CLSCompliant(true)]
    [Flags()]
    [Serializable()]
    public enum KeyUsageMask
    {
        /// <summary>None of the below.</summary>
        None = 0,

        /// <summary>Use to verify signature.</summary>
        Verify = (1<<0),
        /// <summary>Use to encrypt for external authentication.</summary>
        ExtAuth = (1<<1),
        /// <summary>Use to encrypt for a secure message channel.</summary>
        SMEnc = (1<<2),
        /// <summary>Use to produce a MAC for a secure message channel.</summary>
        SMMac = (1<<3),
        /// <summary>Use to produce digital signature.</summary>
        Sign = (1<<4),
        /// <summary>Use to encrypt for internal authentication.</summary>
        IntAuth = (1<<5),
        /// <summary>Use for a secure transport channel.</summary>
        SecTrans = (1<<6),
    }}
