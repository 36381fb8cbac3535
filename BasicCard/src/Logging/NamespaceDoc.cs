using System.Runtime.CompilerServices;

namespace BasicCard.Logging
{
	///<summary>
	/// Summary for the BasicCard.Logging namespace.
	///</summary>
    internal class NamespaceDoc
    {
        /// <summary>
        /// The private constructor stops instances; the class only holds namespace documentation.
        /// </summary>
        private NamespaceDoc()
        {
        }
    }
}
