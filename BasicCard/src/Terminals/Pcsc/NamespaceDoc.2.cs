namespace BasicCard.Terminals.Pcsc
{
    /// <summary>
    /// This namespace holds the PC/SC implementation of the card reader
    /// interface.
    /// </summary>
    internal class NamespaceDoc
    {
        /// <summary>
        /// Private so the class cannot be created from outside.
        /// </summary>
        private NamespaceDoc() {}
    }
}
