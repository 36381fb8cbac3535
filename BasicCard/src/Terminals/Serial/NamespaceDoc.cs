namespace BasicCard.Terminals.Serial
{
    /// <include file='docsrc/NamespaceComments.xml' path='Comments/Comment[@for="BasicCard.Terminals.Serial"]/*' />
    class NamespaceDoc
    {
    }
}
