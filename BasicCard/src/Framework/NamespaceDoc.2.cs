using System;
using System.Diagnostics.CodeAnalysis;

namespace BasicCard.Framework
{
    /// <summary>
    /// Classes in this namespace observe card readers, raise card events and connect
    /// inserted cards to card services.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1020:AvoidNamespacesWithFewTypes", Justification="Full documentation support.")]
    [CLSCompliant(true)]
    class NamespaceDoc
    {
        NamespaceDoc() { }
    }
}
