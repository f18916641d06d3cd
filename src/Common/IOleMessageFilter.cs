/*
 * Declares the COM message filter interface so managed code can implement it and tell COM how to
 * handle incoming, rejected and pending calls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ElroRia.Common
{
  [ComImport]
  [Guid("00000016-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IOleMessageFilter
  {
    /// <summary>
    /// PreserveSig hands the int result straight back to COM as a raw status code, so failures are
    /// not turned into exceptions.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int HandleInComingCall(
        int dwCallType,
        IntPtr hTaskCaller,
        int dwTickCount,
        IntPtr lpInterfaceInfo);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int RetryRejectedCall(
        IntPtr hTaskCallee,
        int dwTickCount,
        int dwRejectType);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int MessagePending(
        IntPtr hTaskCallee,
        int dwTickCount,
        int dwPendingType);
  }
}
