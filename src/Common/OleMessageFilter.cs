using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ElroRia.Common
{
    /// <summary>
    /// COM message filter installed for the whole VSTO host.  It tells COM
    /// that outgoing calls rejected with "retry later" are simply retried,
    /// which silences the occasional "call was rejected by callee" errors
    /// without any per-call plumbing.
    /// </summary>
    internal sealed class OleMessageFilter : IOleMessageFilter
    {
        private static int _registered;

        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        internal static void Ensure()
        {
            // Exchange makes registration happen once even if several callers race; later calls
            // return without registering again.
            if (Interlocked.Exchange(ref _registered, 1) == 1)
            {
                return;
            }

            // Registers on the calling thread's apartment; the previous filter is discarded rather
            // than restored.
            CoRegisterMessageFilter(new OleMessageFilter(), out _);
        }

        internal static void Revoke()
        {
            // Only a thread that saw the flag set unregisters, so repeated Revoke calls are
            // harmless.
            if (Interlocked.Exchange(ref _registered, 0) == 0)
            {
                return;
            }

            // Passing null removes the current filter for this apartment.
            CoRegisterMessageFilter(null, out _);
        }

        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            return 0; // SERVERCALL_ISHANDLED
        }

        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // SERVERCALL_RETRYLATER: retry immediately; any other rejection cancels the call.
            return dwRejectType == 2 ? 99 : -1;
        }

        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            // Lets the pending message wait without dispatching it, so no reentrant calls reach
            // the add-in mid-call.
            return 2; // PENDINGMSG_WAITNOPROCESS
        }
    }
}
