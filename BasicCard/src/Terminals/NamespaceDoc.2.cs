namespace BasicCard.Terminals {
	/// <summary>
	/// <para>The BasicCard.Terminals namespace contains classes and interfaces
	/// that provide the programming interface for a terminal.</para>
	/// </summary>
	class NamespaceDoc {
		/// <summary>
		/// The private constructor keeps this documentation-only class from being instantiated.
		/// </summary>
		private NamespaceDoc() {
		}
	}
}
