/*
 * Empty type with a private constructor, never instantiated; it anchors the namespace.
 */
namespace BasicCard.ProcessorCards
{
    internal class NamespaceDoc
    {
        private NamespaceDoc()
        {
        }
    }
}
