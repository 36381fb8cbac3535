/*
 * The same empty, non-instantiable class, declared in the Pcsc terminals namespace.
 */
using System.CodeDom.Compiler;

namespace BasicCard.Terminals.Pcsc
{
    /// <summary>
    /// Empty class from which to copy the xml-doc for constructor above.
    /// </summary>
    class NamespaceDoc
    {
        private NamespaceDoc(){}
    } 
}
