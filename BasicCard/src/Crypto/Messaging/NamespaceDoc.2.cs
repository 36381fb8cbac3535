namespace BasicCard.Crypto.Messaging
{
	/// <summary>
	/// Documents the BasicCard.Crypto.Messaging namespace.
	/// </summary>
	/// <remarks>
	/// <para>
	/// BasicCard.Crypto.Messaging provides bulk data block protection
	/// and verification features using OMAC, EAX with AES.
	/// </para>
	/// </remarks>

	internal class NamespaceDoc
	{
		/// <summary>
		/// Private constructor to avoid instantiation.
		/// </summary>

		private NamespaceDoc()
		{
		}
	}
}
