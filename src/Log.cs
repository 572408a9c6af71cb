/*
 * Appends timestamped lines to a log file under local application data. The static constructor
 * creates the folder and opens one shared writer. Info, Warn and Error differ only in their level
 * letter and write under a single lock.
 */
using System.IO;

namespace Sidekik;

/// <summary>Tiny file logger for the tray app (%LOCALAPPDATA%\Sidekik\Sidekik.log).
/// The file is deleted at startup once it has grown past ~4 MB.</summary>
internal static class Log
{
    private static readonly object Gate = new();
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sidekik");
    public static readonly string FilePath = Path.Combine(Dir, "Sidekik.log");
    private static StreamWriter? _w;

    static Log()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Size is checked once, when the class is first used, so the file can grow past the
            // limit while the process runs.
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 4_000_000) File.Delete(FilePath);
            // The file is opened for appending and shared for read and write, so other programs
            // can open it while it is in use. AutoFlush writes each line out immediately. If
            // opening fails, _w stays null and all writes are silently dropped.
            _w = new StreamWriter(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            { AutoFlush = true };
        }
        catch { }
    }

    private static void Write(string level, string msg)
    {
        string line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {msg}";
        // The lock keeps lines from different threads from mixing, and write errors are ignored.
        lock (Gate) { try { _w?.WriteLine(line); } catch { } }
    }
    public static void Info(string m) => Write("I", m);
    public static void Warn(string m) => Write("W", m);
    public static void Error(string m) => Write("E", m);
}
