/*
 * Holds an empty class that cannot be instantiated and has no members.
 */
namespace BasicCard.Crypto.Messaging {
	internal class NamespaceDoc {
		private NamespaceDoc() {
		}
	}
}
