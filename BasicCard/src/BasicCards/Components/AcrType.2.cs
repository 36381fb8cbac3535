using System;

namespace BasicCard.BasicCards.Components {

    /// <summary>
    /// <para>Access control rule type value to be used on an Acr.</para>
    /// </summary>
    [Serializable()]
    [CLSCompliant(true)]
    public enum AcrType : int {

        /// <summary>Acr type: always</summary>
        Always = 0x01,

        /// <summary>Acr type: never</summary>
        Never = 0x02,

        /// <summary>Acr type: and</summary>
        And = 0x03,

        /// <summary>Acr type: or</summary>
        Or = 0x04,

        /// <summary>Acr type: qualified</summary>
        Qualified = 0x05,

        /// <summary>Acr type: not</summary>
        Not = 0x06,

        /// <summary>Acr type: indirect</summary>
        Indirect = 0x07,

        /// <summary>Acr type: write once</summary>
        WriteOnce = 0x10,

        /// <summary>Acr type: verify</summary>
        Verify = 0x20,

        /// <summary>Acr type: ext auth</summary>
        ExtAuth = 0x30,

        /// <summary>Acr type: SM Enc</summary>
        SMEnc = 0x40,

        /// <summary>Acr type: SM Mac</summary>
        SMMac = 0x50,

        /// <summary>Acr type: Privilege</summary>
        Privilege = 0x60,

        /// <summary>Acr type: Flag</summary>
        Flag = 0x70,

        /// <summary>Acr type: Signed</summary>
        Signed = 0x80,

        /// <summary>Acr type: App</summary>
        App = 0x90,

        /// <summary>Acr type: Secure Transport</summary>
        SecTrans = 0xA0,

    }
}
