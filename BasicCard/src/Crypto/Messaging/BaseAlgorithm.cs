namespace BasicCard.Crypto.Messaging
{
	using System;
	
	/// <summary>
	/// Identifies the base cipher algorithm
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public enum BaseAlgorithm
	{
		/// <summary>
		/// Uses Advanced Encryption Standard
		/// </summary>
		Aes = 0,
		/// <summary>
		/// Uses Data Encryption Standard - DES
		/// </summary>
		Des = 1,

		/// <summary>
		/// Uses Triple Data Encryption DES
		/// </summary>
		TripleDes = 2,
	}
}
