using System;

using QuateDex.Native;


namespace BasicCard.Terminals.Pcsc
{
	/// <summary>
	/// Owns one PC/SC context handle. It is released by Dispose or, failing that, by the finalizer.
	/// </summary>
	public class PcscContext : IDisposable
	{
		/// <summary>
		/// Static: after one failed attempt, later instances skip PC/SC and list no readers.
		/// </summary>
		static Boolean noPcscAvailable = false;

        /// <summary>
        /// Win32 invalid handle value constant
        /// </summary>
		static IntPtr invalidHandleValue = (IntPtr) (-1);
		
		/// <summary>
		/// A readable version of invalidHandleValue for this context
		/// </summary>
		internal static IntPtr InvalidHandleValue
		{
			get{ return invalidHandleValue; }
		}


        private IntPtr hSCardContext = invalidHandleValue;

        public PcscContext()
        {
            if (noPcscAvailable)
			{
				//hSCardContext is already invalidHandleValue
				hSCardContext = invalidHandleValue;
			}
			else
			{
				try 
				{
					lock(this)
					{
						SCard.Instance.SCardEstablishContextX(SCard.SCardScope.User, IntPtr.Zero, IntPtr.Zero, out hSCardContext); 
					}
				}
                catch (Exception error)
                {
                    // The failure is logged rather than thrown, so construction always succeeds
                    // and leaves an invalid handle.
                    noPcscAvailable = true;
                    hSCardContext = invalidHandleValue;
                    Logging.BasicCardLogger.Instance.LogException(this.GetType().Name, "PcscContext", error);
                }
			}	
        }

        ~PcscContext()
        {
            // Releases the context if the caller never disposed it.
            Dispose();
        }

        /// <summary>
        /// The handle of the PC/SC context.
        /// </summary>
        public IntPtr Handle
        {
            get { return hSCardContext; }
        }

        internal string[] ReaderList
        {
            get 
            {
                if( invalidHandleValue == hSCardContext)
                {
                    // With no context, returns an empty list instead of calling PC/SC.
                    return new string[0];
                }
                return SCard.Instance.SCardListReadersX( hSCardContext, null);
            }
        }

        /// <summary>
		/// Dispose(); method for IDispose Interface. It will release the PC/SC
		/// context. Repeated calls to the Dispose() method are ignored
        /// </summary>
        public void Dispose()
        {
			lock (this)
			{
                if( invalidHandleValue != hSCardContext)
                {
                    SCard.Instance.SCardReleaseContext(hSCardContext);
                    // Marking the handle invalid makes later Dispose calls, including the
                    // finalizer's, do nothing.
                    hSCardContext = invalidHandleValue;
                }
			}
		}
	}
}
