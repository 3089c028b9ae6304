/*
 * Keeps a process-wide set of intermediate files, stored as absolute paths, and deletes them on
 * request or at shutdown when ShouldCleanupOnProcessExit is true. The static constructor
 * subscribes to ProcessExit. A BackupFinalizer, whose finalizer runs the same enabled check, is
 * created only if that subscription throws a SecurityException. Delete unregisters a path only
 * after File.Delete returns, and DeleteNoThrow turns failures into a logged warning plus a
 * returned exception.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace BelraVex.ObmeRix.Analyzer;

internal static class IntermediateFilesManager
{
    /// <summary>
    /// This is used as a set, and the byte values carry nothing. Ordinal comparison keeps paths
    /// that differ only in letter case as separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> registeredIntermediateFiles
        = new(StringComparer.Ordinal);

    /// <summary>
    /// This stays null unless the ProcessExit subscription was denied. The static field keeps the
    /// instance reachable, so its finalizer runs only at shutdown.
    /// </summary>
    private static readonly BackupFinalizer backupFinalizer;

    // When true, registered files are deleted:
    // 1) on AppDomain.CurrentDomain.ProcessExit, or
    // 2) by BackupFinalizer during garbage collection / application shutdown
    private static volatile bool shouldCleanupOnProcessExit;

    static IntermediateFilesManager()
    {
        try
        {
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        }
        // ProcessExit may be unavailable or restricted, so cleanup falls back to finalizer.
        catch (System.Security.SecurityException)
        {
            backupFinalizer = new();

            LogWarningNoThrow(
                "ProcessExit subscription was denied. Finalizer-based cleanup will be attempted for Intermediate files deletion if enabled.");
        }
    }

    public static bool ShouldCleanupOnProcessExit
    {
        get => shouldCleanupOnProcessExit;
        set => shouldCleanupOnProcessExit = value;
    }

    public static void RegisterIntermediateFile(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return;

        // A relative name is resolved against the current directory at registration time, so a
        // later directory change does not alter what gets deleted.
        string fullPath = Path.GetFullPath(fileName);

        registeredIntermediateFiles.TryAdd(fullPath, 0);
    }

    private static void OnProcessExit(object? sender, EventArgs e)
    {
        CleanupIfEnabled();
    }

    private static void CleanupIfEnabled()
    {
        if (!ShouldCleanupOnProcessExit)
            return;

        DeleteRegisteredIntermediateFiles();
    }

    public static void DeleteRegisteredIntermediateFiles()
    {
        // Enumerating a ConcurrentDictionary while Delete removes entries does not throw.
        foreach (var registeredFile in registeredIntermediateFiles)
        {
            DeleteNoThrow(registeredFile.Key);
        }
    }

    public static Exception? DeleteNoThrow(string fileName)
    {
        try
        {
            Delete(fileName);

            return null;
        }
        catch (Exception ex)
        {
            LogWarningNoThrow(
                "Failed to delete intermediate file '" + fileName + "'.");

            return ex;
        }
    }

    public static void Delete(string fileName)
    {
        File.Delete(fileName);

        // TryRemove matches the exact string, so only the same full path stored at registration
        // unregisters the entry.
        registeredIntermediateFiles.TryRemove(fileName, out _);
    }

    private static void LogWarningNoThrow(string message)
    {
        try
        {
            // Warnings go out at info level, and any logger exception is swallowed.
            EVBENORLogger.LogInfo(message);
        }
        catch(Exception ex)
        {
            // Logger may be unavailable during process shutdown.
            // Cleanup must not throw from ProcessExit or finalizer.
        }
    }

    private sealed class BackupFinalizer
    {
        ~BackupFinalizer()
        {
            CleanupIfEnabled();
        }
    }
}
