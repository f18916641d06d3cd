using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ElroRia.Common
{
    /// <summary>
    /// Retries short-lived COM "busy" calls.  Excel can reject an outgoing COM
    /// call while its UI thread is busy, so such calls are repeated with a
    /// growing delay until the attempt budget is spent.
    /// </summary>
    internal static class ComRetry
    {
        private const int RpcEServerCallRetryLater = unchecked((int)0x8001010A); // RPC_E_SERVERCALL_RETRYLATER
        /// <summary>
        /// VBA error code also treated as transient busy rejection and retried like RETRYLATER.
        /// </summary>
        private const int VbaEIgnore = unchecked((int)0x800A03EC);

        internal static void Run(Action action, int attempts = 10, int delayMs = 150)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            int remaining = attempts;
            while (true)
            {
                try
                {
                    action();
                    break;
                }
                catch (COMException ex)
                    when ((ex.HResult == RpcEServerCallRetryLater || ex.HResult == VbaEIgnore) && --remaining > 0)
                {
                    Thread.Sleep(delayMs);
                    // Delay grows by 100 ms per retry and caps at 500: 150, 250, 350, 450, 500,
                    // 500...
                    delayMs = Math.Min(delayMs + 100, 500);
                }
            }
        }
    }
}
