/*
 * Lets one or more threads block until a reader reports a card for this request, or until the
 * request is cancelled. The reader side calls ReportCard, which cancels the request and tries to
 * connect. Under the inherited sync lock it records either the connection or the exception, then
 * calls Pulse to wake every thread parked in Wait. Pulse sets a one-way done flag, so a Wait
 * issued after the card was reported, or after Cancel, returns at once. Wait rethrows any recorded
 * connect exception.
 */
using System;
using System.Threading;
using BasicCard.Terminals;
using BasicCard.GenericCards;

namespace BasicCard.Framework
{
	/// <summary>
	/// A CardRequest derivate usable to wait blocking
	/// for a card to arrive or become available.
	/// </summary>
	/// <remarks>
    /// Once created and passed to QueueRequest, a thread may block by calling
    /// <see cref="CardRequestForWait.Wait(TimeSpan)"/>.
	/// <para>
	/// You can use this class as a convenient wait
	/// mechanism between threads in order to wait
	/// for any card available.
	/// </para>
	/// <para>
	/// Please refer to CardRequestBase for more detail.
	/// </para>
    /// </remarks>
    /// <version>Cs 1.0</version>
    [System.CLSCompliant(true)]
    public class CardRequestForWait : CardRequestBase {

		/// <summary>
		/// Monitor used only for the wait and pulse handshake. It is separate from the inherited
		/// sync lock, so a thread blocked in Wait holds only this object and never sync.
		/// </summary>
		private object waitObject = new object();
		/// <summary>
		/// Set once by Pulse and never cleared, so this request can release waiters only a single
		/// time.
		/// </summary>
		private bool done = false;
        private ICardConnection connection;
        private Exception exception;
		/// <summary>
		/// A connection to the card just available.
		/// </summary>
		public ICardConnection Connection {
			get {
				lock (sync) {
                    return connection ;
				}
            }
        }
		/// <summary>
		/// Exception reported by reader if connect failed.
		/// </summary>
		public Exception Exception {
			get {
				lock (sync) {
                    return exception;
				}
            }
        }
		/// <summary>
		/// A card request for any smart card.
		/// </summary>
		public CardRequestForWait() {
		}
		/// <summary>
		/// A card request for card selected by the given
		/// card selector.
		/// </summary>
		public CardRequestForWait(ICardSelector selector) {
			// A null selector leaves the base defaults for selector and sharing mode in place;
			// this is what lets the service constructor accept a null service.
			if (null != selector) {
				CardSelector = selector;
				Shared = selector.CanShare;
			}
		}
		/// <summary>
		/// A card request for card selected by the 
		/// chosen service's card selector
		/// and sharing mode asked by this service.
        /// </summary>
		public CardRequestForWait(GenericCards.ICardService service) 
		: this((null == service) ? null : service.CardSelector) {
		}
        /// <summary>
        /// Cancels this card request.
        /// </summary>
        /// <remarks>
        /// Threads blocked in <see cref="Wait(TimeSpan)"/> are released.
		/// </remarks>
		public override void Cancel() {
			lock (sync) {
				Pulse ();
				base.Cancel ();
			}
        }

		/// <summary>
		/// Causes current thread to block until a card has
		/// been detected or connect failed.
		/// </summary>
		/// <param name="timeout">Specifies the maximum time blocking is taking.</param>
		/// <exception cref="System.Exception">Any exception reported while trying
		/// to connect. If no exception was reported, the connection property holds a valid
		/// connection.
		/// This is a Grade-C exception. Below the C++ API equivalent list of reasons:
		/// <list>
		///  <listheader>
		///	  <term>Exception B type</term>
		///	  <description>Class Name</description>
		/// </listheader>
		/// <item>
		///	  <term>CardCommandException</term>
		///	  <description>CardCommandException</description>
		/// </item>
		/// <item>
		///	  <term>CardReaderOverflowException</term>
		///	  <description>CardReaderOverflowException</description>
		/// </item>
		/// <item>
		///	  <term>CardReaderStopped</term>
		///	  <description>CardReaderStopped</description>
		/// </item>
		/// <item>
		///	  <term>FatalException</term>
		///	  <description>FatalException</description>
		/// </item>
		/// </list></exception>
		public void Wait (TimeSpan timeout) {
			lock (waitObject) {
				if (!done) {
					try {
						// TimeSpan.MaxValue or any negative span means waiting without a limit.
						// For example, TimeSpan.FromSeconds(-1) blocks until Pulse is called, with
						// no timeout.
						if (timeout == TimeSpan.MaxValue || timeout.Ticks < 0) {
							Monitor.Wait(waitObject);
						}
						else {
							Monitor.Wait(waitObject, timeout);
						}
					}
					catch (ThreadInterruptedException) {
					}
				}
			}
			// Reached alike after a pulse, a timeout or a swallowed thread interrupt. In the last
			// two cases Exception is null and Connection may still be null, so callers must check
			// Connection after a normal return.
			if (Exception != null)
				throw Exception;
		}

        private void Pulse() {
            lock (waitObject) {
                if (!done) {
                    done = true;
                    Monitor.PulseAll(waitObject);
                }
            }
        }

        /// <summary>
        /// Connects to the reported card and releases waiting threads.
        /// </summary>
        protected override Object ReportCard(ICardReader rdr, Boolean shareMode)
        {
            lock (sync) {
                Cancel ();  // OK, card arrived now I am not interested anymore.
				try {
					// A failing connect is stored, not thrown. The error therefore reaches the
					// waiting thread through Wait, not the reader that reported the card.
					connection = rdr.Connect(shareMode);
				}
				catch (Exception e) {
					exception = e;
				}
            }
            Pulse() ;
            return null;
        }
    }
}
