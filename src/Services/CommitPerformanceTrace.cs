/*
 * Debug-only timing hooks for commit work; [Conditional("DEBUG")] drops every call, including its
 * argument evaluation, from builds without the DEBUG symbol.
 */
using System.Diagnostics;

namespace ElroRia.Services;

internal static class CommitPerformanceTrace
{
    [Conditional("DEBUG")]
    public static void Reset(string scope)
    {
    }

    [Conditional("DEBUG")]
    public static void Log(string phase, string detail)
    {
    }

    [Conditional("DEBUG")]
    public static void Elapsed(string phase, Stopwatch stopwatch, string? detail = null)
    {
    }
}
