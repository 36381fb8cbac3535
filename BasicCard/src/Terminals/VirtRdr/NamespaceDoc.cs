/*
 * Declares an empty class whose private constructor prevents any instances.
 */
namespace BasicCard.Terminals.VirtRdr
{
	class NamespaceDoc
	{
		private NamespaceDoc()
		{
		}
    }
}
