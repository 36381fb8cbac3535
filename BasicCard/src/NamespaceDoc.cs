/*
 * Empty type with a private constructor, never instantiated; it anchors the namespace.
 */
namespace BasicCard
{
    internal class NamespaceDoc
    {
        private NamespaceDoc()
        {
        }
    }
}
