/*
 * Declares an empty internal class whose private constructor blocks instantiation elsewhere.
 */
namespace BasicCard.BasicCards.FileSys {
    internal class NamespaceDoc {
        private NamespaceDoc() {
        }
    }
}
