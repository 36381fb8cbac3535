using System;

namespace BasicCard.Terminals {

    /// <summary>
    /// <para>Base services of a provider for ICardReader objects.</para>
    /// </summary>
    [CLSCompliant(true)]
    public interface ICardReaderFactory
    {
        /// <summary>
        /// <para>get a list of readers managed by this provider.</para>
        /// </summary>
	    ICardReader[] Readers {
            // May differ between calls as readers are attached or removed.
            get;
        }

        /// <summary>
        /// <para>Access an ICardReader object by name.</para>
        /// <param name="name">the name of the reader. The name is always the
        /// ICardReader.Name value of a reader, and is supposed to be independent
        /// of a particular instance of the provider.
        /// </param>
        /// </summary>
        ICardReader this[string name] {
            // Keyed by ICardReader.Name, which is stable across provider instances.
            get;
        }
    }
}
