namespace BasicCard {
	/// <summary>
	/// <para>The BasicCard namespace contains classes, interfaces, structures,
	/// and enumerations, that encapsulate about smartcard and terminal features
	/// and progam interfaces.</para>
	/// </summary>
	class NamespaceDoc {
		/// <summary>
		/// The private constructor keeps this documentation-only class from being instantiated.
		/// </summary>
		private NamespaceDoc() {
		}
	}
}
