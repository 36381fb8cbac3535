/*
 * Holds one PC/SC resource-manager context for the reader layer. The constructor establishes a
 * user-scope context. If that throws, the failure is logged, the instance keeps the invalid
 * handle, and a static flag makes later instances skip the attempt. ReaderList enumerates readers
 * and CheckReaderPlugAndPlay polls for reader changes through the handle. Dispose, which the
 * finalizer also runs, releases the context once.
 */
using System;
using BasicCard.Logging;
using QuateDex.Native;

namespace BasicCard.Terminals.Pcsc
{
    class PcscContext : IDisposable
    {
        /// <summary>
        /// Set after the first failed establish and never cleared, so for the rest of the process
        /// new contexts come up invalid without calling PC/SC.
        /// </summary>
        static bool noPcscAvailable = false;

        // Be careful with static variables
        static IntPtr invalidHandleValue = new IntPtr(-1);
        /// <summary>
        /// The -1 marker for no context; compare Handle with it before use.
        /// </summary>
        internal static IntPtr InvalidHandleValue
        {
            get
            {
                return invalidHandleValue;
            }
        }

        //Attribute for the Context handle
        IntPtr hSCardContext = invalidHandleValue;

        public PcscContext()
        {
            if (noPcscAvailable)
            {
                hSCardContext = invalidHandleValue;
                return;
            }

            try{
                lock (this)
                {
                    //******   Make connection to PCSC-driver   ***********
                    SCard.Instance.SCardEstablishContextX(
                        SCard.SCardScope.SCARD_SCOPE_USER,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        out hSCardContext);

                    //*************  Connection established  *********
                }
            }
            catch(Exception e)
            {
                noPcscAvailable = true;
                hSCardContext = invalidHandleValue;

                // PCSC driver functions are either not available or
                // return some error. 
                // Log Exception, relate it to the Creation (Constructor)
                // of Basic Card resp. PcscReaderFactory, however
                // there is no other way to get information where the
                // exception occured
                BasicCardLogger.Instance.LogException(GetType().Name, 
                    "PcscContext", e);

                // ... and ignore it
            }
        }

        /// <summary>
        /// Dispose does not suppress finalization, so this still runs after an explicit Dispose,
        /// but then it finds the handle invalid and does nothing.
        /// </summary>
        ~PcscContext()
        {
            this.Dispose();
        }

        public IntPtr Handle
        {
            get
            {
                return hSCardContext;
            }
        }

        
        private SCard.SCARD_READERSTATE[] pnp = null;

        /// <summary>
        /// Built once and kept, so CurrentState carries the last seen state between calls and each
        /// call reports only changes since then.
        /// </summary>
        private SCard.SCARD_READERSTATE[] PNP
        {
            get
            {
                if (pnp == null)
                {
                    pnp = new SCard.SCARD_READERSTATE[1];
                    pnp[0] = new SCard.SCARD_READERSTATE();
                    // The pseudo reader name that PC/SC uses for plug-and-play notifications.
                    pnp[0].szReader = "\\\\?PnP?\\Notification";
                    pnp[0].CurrentState = QuateDex.Native.SCard.SCardState.SCARD_STATE_UNAWARE;
                    pnp[0].EventState = QuateDex.Native.SCard.SCardState.SCARD_STATE_UNAWARE;

                    pnp[0].pvUserData = IntPtr.Zero;
                }
                return (pnp);
            }
        }

        /// <summary>
        /// Waits up to timeout milliseconds and returns true when the notification entry reports a
        /// changed state; any exception from the query yields false.
        /// </summary>
        internal bool CheckReaderPlugAndPlay(int timeout = 1)
        {
            try
            {
                // Locking the shared array keeps concurrent callers from interleaving their
                // updates to its states.
                lock (PNP)
                {
                    PNP[0].EventState = SCard.SCardState.SCARD_STATE_UNAWARE;
                    SCard.Instance.SCardGetStatusChangeX(hSCardContext, timeout, PNP);
                    if ((SCard.SCardState.SCARD_STATE_CHANGED & PNP[0].EventState) ==
                        SCard.SCardState.SCARD_STATE_CHANGED)
                    {
                        // Taking the reported state as current means the next call waits for a
                        // further change instead of reporting this one again.
                        PNP[0].CurrentState = PNP[0].EventState;                        
                        return (true);
                    }
                }
                return (false);
            }
            catch (Exception)
            {
                return (false);
            }
        }

        internal String[] ReaderList
        {
            get
            {
                // Without a valid context the PC/SC list call is skipped and an empty array is
                // returned.
                if (invalidHandleValue == hSCardContext)
                {
                    return new String[0];
                }
                else
                {
                    return (SCard.Instance.SCardListReadersX(hSCardContext, 
                        null));
                }
            }
        }


        public void Dispose()
        {
            lock (this)
            {
                // The context is released only once; marking the handle invalid turns later calls,
                // including the finalizer's, into no-ops.
                if (invalidHandleValue != hSCardContext)
                {
                    SCard.Instance.SCardReleaseContext(hSCardContext);
                    hSCardContext = invalidHandleValue;
                }
            }
        }
    }
}
