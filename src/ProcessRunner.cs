using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// Runs a program to its end and keeps its exit code and its output (standard output, then
/// standard error).
/// </summary>
public static class ProcessRunner
{
    public sealed class Result
    {
        public int ExitCode { get; init; }
        public string Output { get; init; }
    }

    /// <summary>
    /// Null when the program cannot be started.
    /// </summary>
    public static Result? Run(string executable, string arguments, string workingDirectory)
    {
        var startInfo = new ProcessStartInfo(executable, arguments)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using var process = Process.Start(startInfo);
            if (process == null)
                return null;

            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new Result { ExitCode = process.ExitCode, Output = output + error.Result };
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }
}

public static class ProcessUtils
{
    /// <summary>
    /// The full path of a program found on the PATH (the one in the environment given, else the
    /// process's own), or in the working directory; the name itself when it is not found.
    /// </summary>
    public static string GetFullExePath(string executable, Dictionary<string, string> environment, string workingDirectory)
    {
        if (Path.IsPathRooted(executable))
            return executable;

        var path = environment != null && environment.TryGetValue("PATH", out var environmentPath)
            ? environmentPath
            : Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var names = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !Path.HasExtension(executable)
            ? new[] { executable + ".exe", executable }
            : new[] { executable };

        var folders = new[] { workingDirectory }.Concat(path.Split(Path.PathSeparator));
        return folders
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .SelectMany(folder => names.Select(name => Path.Combine(folder, name)))
            .FirstOrDefault(File.Exists) ?? executable;
    }
}
