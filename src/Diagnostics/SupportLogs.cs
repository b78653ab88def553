/*
 * Packs the game log and the current and previous activity journals into a new zip in the given
 * directory and returns its path, or null when none of the three had content. The zip is written
 * under a '.partial' name and renamed only when complete, so a finished name never points at a
 * half-written archive. The finally block deletes the partial file whenever it is left over.
 * AddLog copies each source and keeps only a line-aligned tail when the file exceeds its limit.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Cyrorix.Silksong.Diagnostics
{
    /// <summary>Creates a small support bundle from the game log and the activity history.</summary>
    internal static class SupportLogs
    {
        /// <summary>
        /// Tail sizes kept per source: 6 MiB of the game log and 8 MiB of each journal file.
        /// </summary>
        private const int GameLogLimit = 6 * 1024 * 1024;
        private const int HistoryLimit = 8 * 1024 * 1024;
        internal static string Save(string gameLog, string directory)
        {
            Directory.CreateDirectory(directory);
            string output = Path.Combine(directory,
                string.Format("Cyrorix-logs-{0:yyyyMMdd-HHmmss}-{1:N}.zip",
                    DateTime.UtcNow, Guid.NewGuid()));
            string partial = output + ".partial";
            try
            {
                bool added;
                using (var file = new FileStream(partial, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                using (var archive = new ZipArchive(file, ZipArchiveMode.Create))
                {
                    byte[] buffer = new byte[32 * 1024];
                    added = AddLog(archive, gameLog, GameLogLimit, buffer);
                    // '|=' still runs every AddLog after one has succeeded, so every present log
                    // is included.
                    added |= AddLog(archive,
                        Path.Combine(directory, TraceJournal.CurrentFile),
                        HistoryLimit, buffer);
                    added |= AddLog(archive,
                        Path.Combine(directory, TraceJournal.PreviousFile),
                        HistoryLimit, buffer);
                }
                // An archive with no entries is not renamed; the finally block deletes it and null
                // is returned.
                if (!added)
                {
                    return null;
                }
                File.Move(partial, output);
                return output;
            }
            finally
            {
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
        }

        /// <summary>
        /// Adds one file as an entry named after the file. Returns false, adding no entry, when the
        /// file or its directory is missing, the file is empty, or the trimmed tail holds no
        /// newline. Other IO errors propagate to Save.
        /// </summary>
        private static bool AddLog(ZipArchive archive, string path, int limit,
            byte[] buffer)
        {
            FileStream source;
            try
            {
                // The broad sharing flags let this open a log that another writer still holds
                // open.
                source = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            using (source)
            {
                long size = source.Length;
                if (size == 0)
                {
                    return false;
                }
                // Keeps the last limit bytes, aligned to a line start; the scan begins one byte
                // early so a newline exactly at the cut still counts. Example: a 10 MiB file with
                // a 6 MiB limit scans from 4 MiB minus 1, and a newline there starts the copy at
                // exactly 4 MiB.
                if (size > limit)
                {
                    source.Position = size - limit - 1;
                    int current;
                    do
                    {
                        if (source.Position >= size)
                        {
                            break;
                        }
                        current = source.ReadByte();
                    } while (current >= 0 && current != '\n');
                    if (source.Position >= size)
                    {
                        return false;
                    }
                }
                using (var output = archive.CreateEntry(Path.GetFileName(path),
                    CompressionLevel.Fastest).Open())
                {
                    // Copies only up to the length measured at open, so data appended meanwhile is
                    // left out; a short read ends the copy early.
                    long remaining = size - source.Position;
                    while (remaining > 0)
                    {
                        int size2 = source.Read(buffer, 0,
                            (int)Math.Min(remaining, buffer.Length));
                        if (size2 == 0)
                        {
                            break;
                        }
                        output.Write(buffer, 0, size2);
                        remaining -= size2;
                    }
                    return true;
                }
            }
        }
    }
}
