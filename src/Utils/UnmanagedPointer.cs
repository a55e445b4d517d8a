using System;
using System.Runtime.ConstrainedExecution;

namespace WebsocketConnection.Utils
{
    /// <summary>
    /// Owns one native block and frees it once, through Dispose, Close or the finalizer.
    /// </summary>
    internal class UnmanagedPointer : CriticalFinalizerObject, IDisposable
    {
        private bool isDisposed;
        private IntPtr uPtr;
        private AllocMethod meth;

        public UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            meth = method;
            uPtr = ptr;
        }

        /// IDisposable method
        /// Public Close calls the protected Dispose(bool) method and suppresses finalization on completion
        public void Close()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// IDispose method
        /// Explcitly calls the protected Dispose method and suppresses finalization
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// This protected method takes one flag 'disposing'.
        /// If 'disposing' is true, Dispose has been called by the container class
        /// If 'disposing' is false, Dispose has been called by the finalizer
        protected virtual void Dispose(bool disposing)
        {
            // Has Dispose already been called?
            if (!isDisposed)
            {
                // Releases the native handles
                Release();
                // Set after Release so a second Dispose or Close does not free the block twice.
                isDisposed = true;
            }
        }

        /// Finalizer
        ~UnmanagedPointer()
        {
            if (!isDisposed)
            {
                Dispose(false);
            }
        }

        /// Actual release method to release the handle
        private void Release()
        {
            // LocalFree has no branch, so such a pointer is never freed here.
            if (meth == AllocMethod.HGlobal)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(uPtr);
            }
            else if (meth == AllocMethod.CoTaskMemFree)
            {
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(uPtr);
            }
        }

        /// <summary>
        /// Returns the raw pointer without transferring ownership; it becomes invalid once this
        /// object is disposed.
        /// </summary>
        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            return ptr.uPtr;
        }
    }

    internal enum AllocMethod
    {
        HGlobal,
        CoTaskMemFree,
        LocalFree,
    }
}
