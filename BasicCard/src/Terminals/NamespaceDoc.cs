/*
 * Empty internal class whose private constructor means it is never instantiated.
 */
using System.CodeDom.Compiler;

namespace BasicCard.Terminals
{
    /// <summary>
    /// Empty class from which to copy the xml-doc for constructor above.
    /// </summary>
    class NamespaceDoc
    {
        private NamespaceDoc(){}
    } 
}
