using System;

namespace BasicCard.BasicCards {

    /// <summary>
    /// <para>Cryptography algorithms used by secure channels.</para>
    /// </summary>
    [Serializable]
    [CLSCompliant(true)]
    public enum CryptAlgo
    {
        /// <summary>No algorithm.</summary>
        None = -1,
        /// <summary>An automatic algorithm.</summary>
        Auto = 0,

        /// <summary>Algorithm 'Sglfsr'.</summary>
        Sglfsr = 0x11,
        /// <summary>Algorithm 'Sglfsr Crc'.</summary>
        SglfsrCrc = 0x12,

        /// <summary>Algorithm 'Des'.</summary>
        Des = 0x21,
        /// <summary>Algorithm 'Triple Des'.</summary>
        TripleDes = 0x22,

        /// <summary>Algorithm 'Des Crc'.</summary>
        DesCrc = 0x23,
        /// <summary>Algorithm 'Triple Des Ede 2 Crc'.</summary>
        TripleDesEde2Crc = 0x24,
        /// <summary>Algorithm 'Triple Des Ede 3 Crc'.</summary>
        TripleDesEde3Crc = 0x25,

        /// <summary>Algorithm '128 bit Aes'.</summary>
        Aes128 = 0x31,
        /// <summary>Algorithm '192 bit Aes'.</summary>
        Aes192 = 0x32,
        /// <summary>Algorithm '256 bit Aes'.</summary>
        Aes256 = 0x33,

        /// <summary>Algorithm 'Eax Aes 128'.</summary>
        EaxAes128 = 0x41,
        /// <summary>192 bit 'Eax Aes'.</summary>
        EaxAes192 = 0x42,
        /// <summary>256 bit 'Eax Aes'.</summary>
        EaxAes256 = 0x43,

        /// <summary>Algoritm 'omac_aes128'.</summary>
        OmacAes128 = 0x81,
        /// <summary>Algoritm 'omac_aes192'.</summary>
        OmacAes192 = 0x82,
        /// <summary>Algoritm 'omac_aes256'.</summary>
        OmacAes256 = 0x83,
    }
}
