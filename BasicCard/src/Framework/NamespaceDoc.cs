/*
 * Empty type with a private constructor, never instantiated; it anchors the namespace.
 */
namespace BasicCard.Framework
{
    internal class NamespaceDoc
    {
        private NamespaceDoc()
        {
        }
    }
}
