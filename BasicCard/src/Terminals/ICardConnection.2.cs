using System;
using BasicCard.GenericCards;

namespace BasicCard.Terminals {

    /// <summary>
    /// <para>This interface is used to access the functionality of a logical
    /// connection to a card in a physical smartcard reader.</para>
    /// </summary>
    [CLSCompliant(true)]
    public interface ICardConnection:IDisposable {

        /// <summary>
        /// <para>Reset the card, selecting the active smartcard protocol
        /// in the process.</para>
        /// <param name="coldreset">Indicate if a cold reset is desired. If
        /// false, then a warm reset is specified.</param>
        /// </summary>
        void Reset(bool coldreset);

        /// <summary>
        /// <para>Reset the card, selecting the active smartcard protocol
        /// in the process, and performing an automatic cold reset.</para>
        /// </summary>
 	    void Reset();

        /// <summary>
        /// <para>get the byte array that represents the Answer To Reset of the
        /// currently connected card.</para>
        /// </summary>
	    Atr Atr {
            // Reflects the card as of the most recent reset of this connection.
            get;
        }

        /// <summary>
        /// <para>Test to see if a card has been pulled.</para>
        /// </summary>
	    bool Pulled {
            // Once true, the connection no longer refers to the same inserted card.
            get;
        }

        /// <summary>
        /// <para>Indicate if the connection is shared with any other programs.
        /// </para>
        /// <para>If any connection to a card is shared, then an exlusive lock
        /// cannot be acquired.</para>
        /// </summary>
        bool Shared {
            // While any connection to the card is shared, Lock cannot obtain exclusive access.
            get;
        }

        /// <summary>
        /// <para>Indicate if the connection has been locked.</para>
        /// </summary>
        bool Locked {
            // Callers should pair every Lock with Unlock.
            get;
        }

        /// <summary>
        /// <para>Lock the connection between the process and the card.</para>
        /// <para>Lock must be called to inhibit resource sharing between
        /// two smartcard contexts.</para>
        /// </summary>
	    void Lock();

        /// <summary>
        /// <para>Free the exclusive lock that you hold for this connection.
        /// </para>
        /// </summary>
	    void Unlock();

        /// <summary>
        /// <para>Close the connection, setting the card's power mode according
        /// to the parameter.</para>
        /// <para>If the Powerdown is true, then the power to the card will
        /// be cut. Otherwise the power to the card will be left as it was
        /// when the call was made.
        /// </para>
        /// <param name="powerDown">Indicate if cutting the power is desirable
        /// as the connection was closed.</param>
        /// </summary>
	    void Dispose(bool powerDown);

        /// <summary>
        /// <para>get the connected CardReader instance for this connection.</para>
        /// </summary>
        ICardReader CardReader {
            // The reader this connection was obtained from through ICardReader.Connect.
            get;
        }
    }
}
