using System;
using System.Runtime.Serialization;
using StatusWord = System.UInt16;

namespace BasicCard.GenericCards
{
	/// <summary>
	/// The CardException captures status responses sent by the card.
	/// </summary>
	/// <remarks>
    /// GenericCard protocol implementation may return this exception.
	/// <para>
	/// This exception implies that you do not receive a normal response
	/// from the card.
	/// </para>
	/// <para>
	/// A command or response is transmitted to or from the card.
	/// Transmission is performed with sequences of protocol data units (PDU).
	/// They are formatted according to the protocol ISO 7816-3 and ISO 7816-4.
	/// Data fields formatted according to ISO 7816-4 are called APDU.
	/// The responded APDU is the card's data field and SW1 and SW2 returned by the card.
	/// </para>
	/// Please refer to the GenericCard class for details in the BasicCard access
	/// for reading/writing transparent or any other type of card 
	/// file/directory/service.
	/// </remarks>
	/// <example>
	/// <para>This example shows how to catch exceptions thrown by the GenericCard.
	/// The simulated sequence problem is to try to read 20 bytes from card
	/// project's file 3f00/ff90.
	/// </para>Sample code:<br/>
	/// <code>
	/// using System;
	///	using BasicCard;
	///	using BasicCard.Terminals;
	///	using BasicCard.GenericCards;
	///	
	///	class CardExceptionExample {
	///		public static void Main(String[] args) {
	///			CardService cs = null;
	///			GenericCard gc;
	///
	///			try {
	///				// Find the card and create the card service.
	///				cs = new CardService(null,
	///					null, null);
	///				// Create the generic card service.
	///				gc = new GenericCard(cs);
	///				// Set the file reference.
	///				FileReference refer;
	///				refer = new FileReference(0xff90);
	///				// Read transparent file.
    ///             Byte[] data = gc.ReadTransparent(refer, 20); 
	///			}
	///			// Get status word from the card.
	///			catch (CardException e) {
	///				Console.WriteLine(&quot;Raising a CardException.&quot;);
	///				Console.WriteLine(&quot;SW1: &quot; + e.SW1.ToString(&quot;X02&quot;));
	///				Console.WriteLine(&quot;SW2: &quot; + e.SW2.ToString(&quot;X02&quot;));
	///				Console.WriteLine(&quot;The card sent the error: &quot; + 
	///					e.SW1 + &quot;,&quot; + e.SW2);
	///			}
	///			//Finalize all service.
	///			finally {
	///				if (cs != null)
	///					cs.Dispose();
	///			}
	///			Console.WriteLine(&quot;Press Enter to exit.&quot;);
	///			Console.ReadLine();
	///		}
	///	}
	/// </code>
	/// </example>
    [Serializable]
    [System.CLSCompliant(true)]
    public class CardException : CommsException {
		/// <summary>
		/// Provoked an exception from APDU response bytes from the card.
		/// </summary>
		/// <param name="sw1sw2">Value for SW1 and SW2.</param>
        public CardException (StatusWord sw1sw2) : 
			base (sw1sw2, "CardException: " + GetErrorName(sw1sw2)) {
		}
        /// <summary>
        /// Provoked an exception from APDU response bytes from the card
        /// </summary>
        /// <param name="sw1"></param>
        /// <param name="sw2"></param>
        public CardException (byte sw1, byte sw2) : this ((StatusWord) ((sw1 & 0xff) << 8 | (sw2 & 0xff))) {
        }
		/// <summary>
		/// Deserialization constructor.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
        public CardException(SerializationInfo info, StreamingContext context)
        : base(info, context) {
        }
    }
}
