/*
 * Appends tab-control diagnostic messages to a log file under local application data, dropping any
 * message identical to one written within the last 30 seconds. One lock serializes the repeat
 * check and the file write across threads, and file errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ALDADOR.UI.Utils
{
    public static class ChromaTabsDiagnostics
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<string, DateTime> LastMessages = new();

        public static void Write(string message)
        {
            lock (Gate)
            {
                if (LastMessages.TryGetValue(message, out var previousUtc) &&
                    DateTime.UtcNow - previousUtc < TimeSpan.FromSeconds(30))
                    return;
                // Once more than 100 messages are tracked the whole table is cleared, so a repeat
                // just after clearing is written again.
                if (LastMessages.Count > 100)
                    LastMessages.Clear();
                LastMessages[message] = DateTime.UtcNow;

                try
                {
                    var root = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ALDADOR");
                    Directory.CreateDirectory(root);
                    var path = Path.Combine(root, "chroma_debug.log");
                    // Above 5 MB the log is copied over the older .previous file and emptied, so
                    // at most two files are kept.
                    if (File.Exists(path) && new FileInfo(path).Length > 5 * 1024 * 1024)
                    {
                        File.Copy(path, path + ".previous", overwrite: true);
                        File.WriteAllText(path, string.Empty, Encoding.UTF8);
                    }
                    File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ChromaTabs] {message}{Environment.NewLine}", Encoding.UTF8);
                }
                catch
                {
                }
            }
        }
    }
}
