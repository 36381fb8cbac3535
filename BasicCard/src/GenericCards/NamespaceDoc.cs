/*
 * Empty type with a private constructor, never instantiated; it anchors the namespace.
 */
namespace BasicCard.GenericCards
{
    internal class NamespaceDoc
    {
        private NamespaceDoc()
        {
        }
    }
}
