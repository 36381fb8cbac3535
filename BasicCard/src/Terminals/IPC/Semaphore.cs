/*
 * Wraps operating-system wait handles for use across processes. The abstract Semaphore holds a
 * handle and an optional name and waits on one or several handles. It turns an abandoned mutex
 * into success or, through the ProtectedRelease hook, into failure, and wraps every other system
 * error in ZcIpcUnexpectedSystemError. EventSemaphore creates or opens a named EventWaitHandle and
 * sets, resets, polls or signals-and-waits on it. BlockMutex requests an IMutex in its constructor
 * and releases it in Dispose for scoped locking, and the remaining classes form the exception
 * hierarchy these types throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BasicCard.Terminals.IPC
{
    // Simple ISystemWaitable implementation that does not provide any named access
    internal abstract class Semaphore : ISystemWaitable
    {
        /// <summary>
        /// CreateOrOpen builds a named event, joining an existing one of that name; Open only
        /// attaches to an existing event and fails if none exists.
        /// </summary>
        public enum Mode
        {
            CreateOrOpen,
            Open
        }

        #region ISystemWaitable implementation
        /// <summary>
        /// Returns true when the handle is signaled within ms milliseconds and false on timeout. An
        /// abandoned mutex counts as success when AcceptAbandoned is true; otherwise the hook runs
        /// and false is returned. A closed semaphore has a null Handle, and the resulting
        /// NullReferenceException is wrapped like any other failure.
        /// </summary>
        public bool WaitFor(int ms)
        {
            try
            {
                return Handle.WaitOne(ms, false);
            }
            catch (AbandonedMutexException)
            {
                if (AcceptAbandoned)
                {
                    return true;
                }
                ProtectedRelease();
                System.Diagnostics.Debug.WriteLine("AbandonedMutexException raised in WaitableBase.WaitFor()");
                return false;
            }
            catch (Exception ex)
            {
                throw new ZcIpcUnexpectedSystemError(ex.Message, ex);
            }
        }
        #endregion

        /// <summary>
        /// Waits until every handle is signaled; a null list throws ArgumentNullException and an
        /// empty list succeeds at once. Limits of WaitHandle.WaitAll, such as duplicate handles or
        /// more than 64 of them, surface as ZcIpcUnexpectedSystemError.
        /// </summary>
        public static bool WaitForAll(IList<Semaphore> semaphores, int ms, bool acceptAbandoned = false)
        {
            if (semaphores == null)
            {
                throw new ArgumentNullException("semaphores");
            }
            if (semaphores.Count == 0)
            {
                return true;
            }

            WaitHandle[] handles = new WaitHandle[semaphores.Count];

            for (int i = 0; i < semaphores.Count; i++ )
            {
                Semaphore sem = semaphores[i];
                handles[i] = sem.Handle;                
            }

            try 
            {                
                return WaitHandle.WaitAll(handles, ms);
            }
            catch (AbandonedMutexException)
            {
                // The instance property defaults to true, but the static waits treat an abandoned
                // mutex as a failure unless the caller passes true.
                if (acceptAbandoned)
                {
                    return true;
                }
                // The hook runs on every semaphore in the list, not only on the abandoned one.
                foreach (Semaphore sem in semaphores)
                {
                    sem.ProtectedRelease();
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new ZcIpcUnexpectedSystemError(ex.Message, ex);
            }
        }

        public static bool WaitForAny(IList<Semaphore> semaphores, int ms, bool acceptAbandoned = false)
        {
            if (semaphores == null)
            {
                throw new ArgumentNullException("semaphores");
            }
            if (semaphores.Count == 0)
            {
                return true;
            }

            WaitHandle[] handles = new WaitHandle[semaphores.Count];

            for (int i = 0; i < semaphores.Count; i++)
            {
                Semaphore sem = semaphores[i];
                handles[i] = sem.Handle;
            }

            try
            {
                // WaitAny returns the index of a signaled handle or WaitTimeout; only success or
                // timeout is kept, so callers cannot tell which semaphore fired.
                return WaitHandle.WaitAny(handles, ms) != WaitHandle.WaitTimeout;
            }
            catch (AbandonedMutexException)
            {
                if (acceptAbandoned)
                {
                    return true;
                }
                foreach (Semaphore sem in semaphores)
                {
                    sem.ProtectedRelease();
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new ZcIpcUnexpectedSystemError(ex.Message, ex);
            }
        }


        // WaitHandle for waiting
        public virtual WaitHandle Handle
        {
            get
            {
                return m_handle;
            }
        }

        /// <summary>
        /// Default true; a subclass overrides it to treat abandoned mutexes as failures.
        /// </summary>
        public virtual bool AcceptAbandoned
        {
            get 
            {
                return true;	
            }
        }

        public virtual string Name
        {
            get 
            {
                return m_name;
            }
        }

        // Closing the semaphore explicitly or by letting it go out of scope
        // destroys the semaphore if it wasn't accessed via name
        public virtual void Close()
        {
            // The handle itself is closed only after SetCloseOnDelete; otherwise just the
            // reference is dropped and the handle's owner keeps it open.
            if ((m_handle != null) && !m_noCloseHandle)
                m_handle.Close();

            // Clearing the reference makes IsOpen false, so a second Close does nothing.
            m_handle = null;
        }

        public bool IsOpen
        {
            get
            {
                return (null != Handle);
            }
        }

        // Constructors
        protected Semaphore()
        {
            // Every constructor leaves the handle unowned; only SetCloseOnDelete makes Close
            // dispose it.
            m_handle = null;
            m_name = null;
            m_noCloseHandle = true;
        }
        protected Semaphore(WaitHandle handle)
        {
            m_handle = handle;
            m_name = null;
            m_noCloseHandle = true;
        }
        protected Semaphore(string name)
        {
            m_handle = null;
            m_name = name;
            m_noCloseHandle = true;
        }

        // Do something if a wait is restarted due to an abandoned mutex, before the wait
        // is repeated. Only protected Release() methods are intended to use this feature!
        protected virtual void ProtectedRelease() {}


        /// <summary>
        /// Replaces the reference without closing any previous handle.
        /// </summary>
        protected void SetHandle(WaitHandle handle)
        {
            m_handle = handle;
        }
        protected void SetName(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// The default true hands ownership of the handle to this object.
        /// </summary>
        protected void SetCloseOnDelete(bool value = true)
        {
            m_noCloseHandle = !value;
        }

        // IDisposable implementation
        public void Dispose()
        {
            this.Close();
        }

        /// <summary>
        /// Null until a handle is supplied, and null again after Close.
        /// </summary>
        private WaitHandle m_handle;
        private String m_name;
        /// <summary>
        /// True while the handle belongs to someone else and must not be closed here.
        /// </summary>
        private bool m_noCloseHandle;
    }


    // Event semaphore
    internal class EventSemaphore : Semaphore, IEventSemaphore
    {
        /// <summary>
        /// Wraps a caller-owned handle, which Close leaves open.
        /// </summary>
        public EventSemaphore(EventWaitHandle handle)
            : base(handle)
        {
        }
        /// <summary>
        /// The base constructor stores the name, and Create is called with null so that it keeps
        /// that name; the defaults give an unsignaled, manual-reset event.
        /// </summary>
        public EventSemaphore(string name, Mode mode = Mode.CreateOrOpen, bool initialValue = false, bool autoReset = false)
            : base(name)
        {
            Create(null, mode, initialValue, autoReset);
        }

        /// <summary>
        /// Opens nothing; IsOpen stays false until Create supplies a handle.
        /// </summary>
        public EventSemaphore()
        {
        }

        public void Create(string name, Mode mode = Mode.CreateOrOpen, bool initialValue = false, bool autoReset = false)
        {
            if (null != name)
            {
                SetName(name);
            }

            // The name is stored before this check, so a rejected call on an open semaphore still
            // replaces Name.
            if (IsOpen)
            {
                throw new ZcIpcInvalidState();
            }

            try
            {
                // In CreateOrOpen mode, an existing event with this name is opened and
                // initialValue and autoReset are ignored. In Open mode, a missing event raises
                // WaitHandleCannotBeOpenedException, which is mapped to ZcIpcOpenFailedNotFound.
                SetHandle(mode == Mode.CreateOrOpen ?
                    new EventWaitHandle(initialValue, (autoReset ? EventResetMode.AutoReset : EventResetMode.ManualReset), Name) :
                    EventWaitHandle.OpenExisting(Name)
                );
            }
            catch (WaitHandleCannotBeOpenedException ex)
            {
                throw new ZcIpcOpenFailedNotFound(ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new ZcIpcUnexpectedSystemError(ex.Message, ex);
            }

            // Reached only on success, so handles that this method opens are closed by Close.
            SetCloseOnDelete();
        }



        // IEventSemaphore implementation
        public virtual bool Value
        {
            get
            {
                if (!IsOpen)
                {
                    return false;
                }
                // A zero-timeout wait polls the state; for an auto-reset event, a true reading
                // also consumes the signal.
                return WaitFor(0);
            }
        }
        /// <summary>
        /// Relies on Handle being an EventWaitHandle, as the constructors and Create supply; Set or
        /// Reset returning false becomes ZcIpcUnexpectedSystemError.
        /// </summary>
        public virtual void SetValue(bool value = true)
        {
            if (!IsOpen)
            {
                throw new ZcIpcInvalidState();
            }
            if (value)
            {
                if (!((EventWaitHandle)Handle).Set())
                {
                    throw new ZcIpcUnexpectedSystemError();
                }
            }
            else
            {
                if (!((EventWaitHandle)Handle).Reset())
                {
                    throw new ZcIpcUnexpectedSystemError();
                }
            }
        }
        public void ResetValue()
        {
            this.SetValue(false);
        }

        public virtual bool SetValueAndWait( ISystemWaitable waitSem , int ms )
        {
            if (!IsOpen)
            {
                throw new ZcIpcInvalidState();
            }

            try
            {
                // Signals this event and starts waiting on waitSem as one operation, so no signal
                // from the other side can slip in between; false means the wait timed out.
                return WaitHandle.SignalAndWait(Handle, waitSem.Handle, ms, false);
            }
            catch (AbandonedMutexException)
            {
                if (AcceptAbandoned)
                {
                    return true;
                }
                ProtectedRelease();                
                return false;
            }
            catch ( Exception ex )
            {
                throw new ZcIpcUnexpectedSystemError(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same result as WaitFor, including its handling of abandoned mutexes.
        /// </summary>
        public virtual bool WaitForEvent(int ms)
        {
            return WaitFor(ms);
        }                
    }

    // Simple Mutex implementation
    internal class BlockMutex: IDisposable
    {
        /// <summary>
        /// Requests the mutex immediately. On timeout it throws ZcIpcSemaphoreException, or, with
        /// throwOnTimeout false, leaves Success false so that Dispose releases nothing.
        /// </summary>
        public BlockMutex(IMutex mutex, int ms, bool throwOnTimeout = true)
        {
            m_pMutex = mutex;
            if (null == m_pMutex)
            {
                throw new ArgumentNullException("mutex");
            }

            if (m_pMutex.Request(ms))
            {
                m_own = true;
            }
            else if (throwOnTimeout)
            {
                throw new ZcIpcSemaphoreException();
            }            
        }

        // IDisposable implementation
        public void Dispose()
        {
            if (m_own)
            {
                m_pMutex.Release(); 
            }
            // Cleared so that a second Dispose does not release again.
            m_own = false;
        }

        public bool Success
        {
            get
            {
                return m_own;
            }
        }

        private bool m_own;
        private IMutex m_pMutex;
    }

    // Exception classes
    internal class ZcIpcException : Exception
    {
        public
        ZcIpcException()
            : base()
        {
        }

        public
        ZcIpcException(string message)
            : base(message)
        {
        }

        public
        ZcIpcException(string message, Exception innerException)
         : base(message, innerException)
        {
        }

    }

    /// <summary>
    /// ZcIpcOpenFailedNotFound and ZcIpcOpenFailedAlreadyExists derive from this class, so catching
    /// it covers both.
    /// </summary>
    internal class ZcIpcOpenFailed : ZcIpcException
    {
        public
        ZcIpcOpenFailed()
            : base()
        {
        }

        public
        ZcIpcOpenFailed(string message)
            : base(message)
        {
        }

        public
        ZcIpcOpenFailed(string message, Exception innerException)
         : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown by EventSemaphore.Create in Open mode when no event of that name exists.
    /// </summary>
    internal class ZcIpcOpenFailedNotFound : ZcIpcOpenFailed
    {
        public
        ZcIpcOpenFailedNotFound()
            : base()
        {
        }

        public
        ZcIpcOpenFailedNotFound(string message)
            : base(message)
        {
        }

        public
        ZcIpcOpenFailedNotFound(string message, Exception innerException)
         : base(message, innerException)
        {
        }
    }

    internal class ZcIpcOpenFailedAlreadyExists : ZcIpcOpenFailed
    {
        public
        ZcIpcOpenFailedAlreadyExists()
            : base()
        {
        }

        public
        ZcIpcOpenFailedAlreadyExists(string message)
            : base(message)
        {
        }

        public
        ZcIpcOpenFailedAlreadyExists(string message, Exception innerException)
         : base(message, innerException)
        {
        }
    }

    internal class ZcIpcTransmissionFailed : ZcIpcException
    {
        public
        ZcIpcTransmissionFailed()
            : base()
        {
        }

        public
        ZcIpcTransmissionFailed(string message)
            : base(message)
        {
        }

        public
        ZcIpcTransmissionFailed(string message, Exception innerException)
         : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown by BlockMutex when the request times out and throwOnTimeout is true.
    /// </summary>
    internal class ZcIpcSemaphoreException : ZcIpcException
    {
        public
        ZcIpcSemaphoreException()
            : base()
        {
        }

        public
        ZcIpcSemaphoreException(string message)
            : base(message)
        {
        }

        public
        ZcIpcSemaphoreException(string message, Exception innerException)
         : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Wraps system exceptions from waits and event creation, keeping the original as the inner
    /// exception and reusing its message.
    /// </summary>
    internal class ZcIpcUnexpectedSystemError : ZcIpcException
    {
        public
        ZcIpcUnexpectedSystemError()
            : base()
        {
        }

        public
        ZcIpcUnexpectedSystemError(string message)
            : base(message)
        {
        }

        public
        ZcIpcUnexpectedSystemError(string message, Exception innerException)
         : base(message, innerException)
        {
        }
    }

    internal class ZcIpcOperationPending : ZcIpcException
    {
        public
        ZcIpcOperationPending()
            : base()
        {
        }

        public
        ZcIpcOperationPending(string message)
            : base(message)
        {
        }

        public
        ZcIpcOperationPending(string message, Exception innerException)
         : base(message, innerException)
        {
        }
    }

    internal class ZcIpcOperationTimedOut : ZcIpcException
    {
        public
        ZcIpcOperationTimedOut()
            : base()
        {
        }

        public
        ZcIpcOperationTimedOut(string message)
            : base(message)
        {
        }

        public
        ZcIpcOperationTimedOut(string message, Exception innerException)
         : base(message, innerException)
        {
        }
    }

    internal class ZcIpcOperationCanceled : ZcIpcException
    {
        public
        ZcIpcOperationCanceled()
            : base()
        {
        }

        public
        ZcIpcOperationCanceled(string message)
            : base(message)
        {
        }

        public
        ZcIpcOperationCanceled(string message, Exception innerException)
         : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown by Create on an already open semaphore, and by SetValue and SetValueAndWait on a
    /// closed one.
    /// </summary>
    internal class ZcIpcInvalidState : ZcIpcException
    {
        public
        ZcIpcInvalidState()
            : base()
        {
        }

        public
        ZcIpcInvalidState(string message)
            : base(message)
        {
        }

        public
        ZcIpcInvalidState(string message, Exception innerException)
         : base(message, innerException)
        {
        }
    }
}
