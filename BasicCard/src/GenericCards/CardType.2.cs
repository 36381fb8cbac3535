using System;

namespace BasicCard.GenericCards {

    /// <summary>
    /// <para>Identification values for card types.</para>
    /// </summary>
    [CLSCompliant(true)]
    [Serializable()]
    public enum CardType {

        /// <summary>Unspecified card type.</summary>
        Unknown = 0,

        /// <summary>Processor card.</summary>
        Processor = 1,

        /// <summary>I2C memory card.</summary>
        I2C = 2,

        /// <summary>Extended address space I2C memory card.</summary>
        XI2C = 0x03,

        /// <summary>Synchronous memory card.</summary>
        S9 = 4,

        /// <summary>Two bit protocol synchronous memory card.</summary>
        S10 = 5,
    }
}
