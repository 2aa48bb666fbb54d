/*
 * Hands the solver bar's request text and file list to a reader as one-shot values: each getter
 * returns what was stored and clears it.
 */
using System.Collections.Generic;

namespace WelteTo.SolverBar;

/// <summary>Holds the pending request and attached files from the solver bar.</summary>
public static class CynezaSolverBarState
{
    private static string? _pendingRequest;
    private static List<string>? _pendingFilePaths;

    public static string? GetAndClearPendingRequest()
    {
        string? r = _pendingRequest;
        _pendingRequest = null;
        return r;
    }

    public static void SetPendingRequest(string? request)
    {
        _pendingRequest = request;
    }

    public static List<string> GetAndClearPendingFilePaths()
    {
        var paths = _pendingFilePaths;
        _pendingFilePaths = null;
        return paths ?? new List<string>();
    }

    public static void SetPendingFilePaths(List<string> paths)
    {
        // Keeps its own copy and stores null for a null or empty list; GetAndClearPendingFilePaths
        // turns null into a new empty list.
        _pendingFilePaths = paths is { Count: > 0 } ? new List<string>(paths) : null;
    }
}
