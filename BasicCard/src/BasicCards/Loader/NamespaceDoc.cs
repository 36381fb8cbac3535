/*
 * Declares an empty internal class whose private constructor prevents any instances.
 */
using System.Runtime.CompilerServices;

namespace BasicCard.BasicCards.Loader
{
	class NamespaceDoc
	{
		private NamespaceDoc()
		{
		}
	}
}
