namespace BasicCard.ProcessorCards
{
	///<summary>
	/// Summary for the BasicCard.ProcessorCards namespace.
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
