/*
 * Writes timestamped lines to the console and appends them to launcher.log in the working
 * directory, one caller at a time under a lock.
 */
using System;
using System.IO;

namespace C2JamLauncher;

public static class Logger
{
    private const string LogFile = "launcher.log";
    private static readonly object LogLock = new object();

    public static void Log(string message)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        lock (LogLock)
        {
            Console.WriteLine(line);
            File.AppendAllText(LogFile, line + Environment.NewLine);
        }
    }

    public static void LogError(string message, Exception ex)
    {
        // Only the exception's message is logged, not its stack trace.
        Log($"[ERROR] {message}: {ex.Message}");
    }
}
