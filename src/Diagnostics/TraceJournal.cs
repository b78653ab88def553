/*
 * Appends trace entries as one JSON object per line to a current file. When the next line would
 * exceed the byte limit, the current file is moved to a single previous file, so at most two
 * history files exist. Append keeps sequence order: entries at or below LastSequence are skipped,
 * and gaps are logged as history-gap lines and added to Missing. A current file found at
 * construction is rotated away first, so each instance counts bytes from an empty file.
 */
using System;
using System.IO;
using System.Text;
using Cyrorix.Silksong.Core;
using Newtonsoft.Json;

namespace Cyrorix.Silksong.Diagnostics
{
    /// <summary>Bounded local persistence for one native-session history.</summary>
    internal sealed class TraceJournal : IDisposable
    {
        internal const string CurrentFile = "Cyrorix-activity-current.jsonl";
        internal const string PreviousFile = "Cyrorix-activity-previous.jsonl";
        private readonly string current;
        private readonly string previous;
        private readonly long limit;
        private StreamWriter writer;
        private long bytes;

        internal long LastSequence { get; private set; }
        internal long Missing { get; private set; }
        internal int Rotations { get; private set; }

        internal TraceJournal(string directory, long byteLimit = 8 * 1024 * 1024,
            long initialSequence = 0)
        {
            // The limit must be at least 2048 bytes and the starting sequence non-negative; either
            // violation throws.
            if (byteLimit < 2048 || initialSequence < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(byteLimit));
            }
            limit = byteLimit;
            LastSequence = initialSequence;
            Directory.CreateDirectory(directory);
            current = Path.Combine(directory, CurrentFile);
            previous = Path.Combine(directory, PreviousFile);
            if (File.Exists(current))
            {
                Rotate();
            }
        }

        /// <summary>
        /// Closes the writer, replaces any previous file with the current one and resets the byte
        /// count; the next Line then opens a fresh current file.
        /// </summary>
        private void Rotate()
        {
            writer?.Dispose();
            writer = null;
            if (File.Exists(current))
            {
                if (File.Exists(previous))
                {
                    File.Delete(previous);
                }
                File.Move(current, previous);
                Rotations++;
            }
            bytes = 0;
        }

        /// <summary>
        /// The size includes the '\n' terminator, which matches the writer's NewLine. A single line
        /// larger than the limit throws before anything is written; a line that would overflow the
        /// current file triggers rotation first.
        /// </summary>
        private void Line(object value)
        {
            string json = JsonConvert.SerializeObject(value, Formatting.None);
            long size = Encoding.UTF8.GetByteCount(json) + 1L;
            if (size > limit)
            {
                throw new InvalidDataException("La entrada excede el límite del historial.");
            }
            if (bytes + size > limit)
            {
                Rotate();
            }
            if (writer == null)
            {
                var stream = new FileStream(current, FileMode.Append, FileAccess.Write,
                    FileShare.Read);
                writer = new StreamWriter(stream, new UTF8Encoding(false), 16 * 1024)
                {
                    NewLine = "\n"
                };
            }
            writer.WriteLine(json);
            bytes += size;
        }

        /// <summary>
        /// Example: with LastSequence 10, an entry numbered 14 adds 3 to Missing and writes a gap
        /// line before it, then sets LastSequence to 14; a later repeat of 12 is skipped.
        /// </summary>
        internal void Append(TraceEntry[] entries)
        {
            foreach (TraceEntry entry in entries)
            {
                if (entry.Sequence <= LastSequence)
                {
                    continue;
                }
                if (entry.Sequence > LastSequence + 1)
                {
                    long missing = entry.Sequence - LastSequence - 1;
                    Missing += missing;
                    Line(new { Kind = "history-gap", Missing = missing, NextSequence = entry.Sequence });
                }
                Line(entry);
                LastSequence = entry.Sequence;
            }
        }

        internal void Flush()
        {
            writer?.Flush();
        }

        public void Dispose()
        {
            StreamWriter active = writer;
            // The field is cleared before disposing, so a Dispose that throws leaves no closed
            // writer behind.
            writer = null;
            active?.Dispose();
        }
    }
}
