namespace BasicCard.GenericCards
{
	/// <summary>
	/// Summary for namespace BasicCard.GenericCards.
	/// </summary>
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
