namespace BasicCard.BasicCards.Components {
    /// <summary>
    /// <para>Encapsulates the algorithms which may legitimately be used to
    /// sign data using a key.</para>
    /// </summary>
    public enum KeyAlgorithmMask
    {
        /// <summary>Un-keyed signature using the full DES algorithm</summary>
        SingleDesCrc = 0x0001,
        /// <summary>Two key 3DES algorithm</summary>
        TripleDesEde2Crc = 0x0002,
        /// <summary>Three key 3DES algorithm</summary>
        TripleDesEde3Crc = 0x2000,

        /// <summary>AES with 128 bit key size.</summary>
        Aes128 = 0x0004,
        /// <summary>AES with 192 bit key size.</summary>
        Aes192 = 0x0008,
        /// <summary>AES with 256 bit key size.</summary>
        Aes256 = 0x0010,

        /// <summary>EAX AES with 128 bit key size.</summary>
        EaxAes128 = 0x0020,
        /// <summary>EAX AES with 192 bit key size.</summary>
        EaxAes192 = 0x0040,
        /// <summary>EAX AES with 256 bit key size.</summary>
        EaxAes256 = 0x0080,

        /// <summary>OMAC AES with 128 bit key size.</summary>
        OmacAes128 = 0x0100,
        /// <summary>OMAC AES with 192 bit key size.</summary>
        OmacAes192 = 0x0200,
        /// <summary>OMAC AES with 256 bit key size.</summary>
        OmacAes256 = 0x0400,

        /// <summary>EC 167 signature algorithm.</summary>
        EC167 = 0x0800,
        /// <summary>EC 211 signature algorithm.</summary>
        EC211 = 0x1000,
    }
}
