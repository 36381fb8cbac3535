using System;
using BasicCard.GenericCards;

namespace BasicCard.Terminals {

    /// <summary>
    /// <para>Encapsulates a card reader that supports either directly connected
    /// smartcards or contactless smartcards.</para>
    /// </summary>
    [CLSCompliant(true)]
    public interface ICardReader
    {
        /// <summary>
        /// <para>get and set the card type.</para>
        /// </summary>
        CardType CardType {
            // Settable so the caller can override what DetectCardType reports.
            get;
            set;
        }

        /// <summary>
        /// <para>Examine the card in the reader and attempt to identify the card.</para>
        /// </summary>
        CardType DetectCardType();

        /// <summary>
        /// <para>get the Status of the card reader</para>
        /// </summary>
        CardReaderStatus Status {
            // A CardReaderStatus is a mutable class; take a Clone before keeping a snapshot.
            get;
        }

        /// <summary>
        /// <para>get the name of this reader.</para>
        /// <para>The name of a reader is uniquely identifies the reader.
        /// No two readers will have the same name, and re-opening the same
        /// name will always result in a new connection to the reader.
        /// </para>
        /// </summary>
        string Name {
            // Unique per reader and the key used by ICardReaderFactory's indexer.
            get;
        }

        /// <summary>
        /// <para>get the type identifier of this reader.</para>
        /// </summary>
        string TypeID {
            get;
        }

        /// <summary>
        /// <para>get the ATR of the currently connected card.</para>
        /// </summary>
        Atr Atr {
            // Describes the card currently in the reader, not a particular connection.
            get;
        }

        /// <summary>
        /// <para>Attempt to connect to the card in this reader.</para>
        /// <remarks>The connection to a card is lockable, and only a card
        /// whose connection has not been locked may be selected for observation
        /// or polling purposes.
        /// </remarks>
        /// <param name="shared">indicates if a connection to a card in this
        /// reader will be shared.</param>
        /// </summary>
        ICardConnection Connect(bool shared);
    }
}
