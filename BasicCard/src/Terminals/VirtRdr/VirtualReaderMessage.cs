/*
 * One-byte ids for virtual reader messages, 0x00 to 0x0E, each used once. The CL-prefixed ids,
 * 0x0B to 0x0D, follow the names of vrmResetCard, vrmCommand and vrmResponse. Because the enum is
 * byte-based, each id fits in a single message byte.
 */
namespace BasicCard.Terminals.VirtRdr
{
#region VirtualReaderMessages
	/// <summary>
	/// Virtual Reader command message ids.
	/// </summary>
    enum VirtualReaderMessage : byte
	{
		// Virtual Reader messages
		vrmRunning                  = 0x00,
		vrmPaused                   = 0x01,
		vrmEnded                    = 0x02,
		vrmConnect                  = 0x03,
		vrmResetCard                = 0x04,
		vrmCommand                  = 0x05,
		vrmGenerateParityError      = 0x06,
		vrmConnected                = 0x07,
		vrmCardNotReset             = 0x08,
		vrmResponse                 = 0x09,
		vrmCardPulled               = 0x0A,
		vrmCLResetCard              = 0x0B,
		vrmCLCommand                = 0x0C,
		vrmCLResponse               = 0x0D,
		vrmPowerDownCall            = 0x0E,
	}

}
    
#endregion
