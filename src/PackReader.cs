/*
 * Opens a pack file once, walks every entry header to build a name-to-offset index, then serves
 * reads by seeking the shared stream to a recorded offset. Each entry on disk is a one-byte name
 * length, that many ASCII name bytes, a 32-bit little-endian data length, and then the data.
 * GetFile reads an entry and, when its bytes start with the redirect marker, treats the rest as
 * another entry name and looks that up. All reads move the same stream position, so calls must not
 * run at the same time from several threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MibeLix
{
    /// <summary>
    /// Reads an indexed pack archive. Entries may be small stubs that redirect
    /// to another entry in the same pack.
    /// </summary>
    internal sealed class PackReader : IDisposable
    {
        /// <summary>
        /// An entry whose bytes start with this marker is a stub, and the text after it names the
        /// target entry.
        /// </summary>
        private static readonly byte[] RedirectPrefix = Encoding.ASCII.GetBytes("REDIRECTTO:");

        private readonly FileStream stream;
        private readonly BinaryReader reader;
        /// <summary>
        /// The ordinal comparer makes lookups case-sensitive and culture-independent, so "A.txd"
        /// and "a.txd" are different entries.
        /// </summary>
        private readonly Dictionary<string, Entry> index = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public PackReader(string filename)
        {
            // FileShare.Read lets other readers open the pack while it is held here, but blocks
            // writers.
            stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            reader = new BinaryReader(stream);
            // When indexing fails the constructor throws and the caller never gets an object to
            // dispose, so the file handle is released here before rethrowing.
            try
            {
                BuildIndex(Path.GetFileName(filename));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public int Count => index.Count;

        /// <summary>Walks the archive once, recording where each entry's data lives.</summary>
        private void BuildIndex(string displayName)
        {
            // The length is read once, and every header below is checked against it.
            long fileSize = stream.Length;
            if (fileSize == 0)
                throw new InvalidDataException(displayName + " is empty (download incomplete?)");

            stream.Position = 0;
            while (stream.Position < fileSize)
            {
                long entryStart = stream.Position;

                // The name length is a single byte, so names are 0 to 255 bytes long.
                int nameLength = reader.ReadByte();
                // The name and the 4-byte length field are checked before either is read, so a
                // cut-off header gives this message instead of an end-of-stream error. For
                // example, with an entry at 100 in a 112-byte file and a name length of 10, the
                // position is 101 and 101 + 10 + 4 = 115 > 112, so it throws.
                if (stream.Position + nameLength + 4 > fileSize)
                    throw new InvalidDataException(displayName + " is truncated at offset " + entryStart
                        + " (download incomplete?)");

                string name = Encoding.ASCII.GetString(reader.ReadBytes(nameLength));

                int dataLength = reader.ReadInt32();
                // A negative length and data running past the end of the file are both treated as
                // corruption.
                if (dataLength < 0 || stream.Position + dataLength > fileSize)
                    throw new InvalidDataException(displayName + " is corrupt or truncated at entry \"" + name
                        + "\" (download incomplete?)");

                // When names repeat, the first occurrence wins, and later ones are still stepped
                // over.
                if (!index.ContainsKey(name))
                {
                    index.Add(name, new Entry { Position = stream.Position, Length = dataLength });
                }
                // The data is skipped without being read, because the index keeps only offsets.
                stream.Position += dataLength;
            }
        }

        public bool Contains(string filename) => index.ContainsKey(filename);

        /// <summary>
        /// Returns null when the name, or any redirect target along the way, is not in the index.
        /// </summary>
        public byte[] GetFile(string filename)
        {
            string requested = filename;
            // Each pass resolves one hop, so a chain may hold at most 15 redirects before the real
            // entry. A cycle or longer chain ends in the exception below.
            for (int depth = 0; depth < 16; depth++)
            {
                if (!index.TryGetValue(filename, out Entry entry))
                    return null;

                // Seeking moves the shared stream, which BuildIndex has already left at the end of
                // the file.
                stream.Position = entry.Position;
                byte[] data = reader.ReadBytes(entry.Length);

                // Follow redirect stubs until we reach the real entry.
                if (!StartsWith(data, RedirectPrefix))
                    return data;

                // The target is everything after the marker, with trailing NUL, CR and LF removed.
                // For example, "REDIRECTTO:car.txd\r\n" becomes "car.txd", while leading spaces
                // are kept.
                filename = Encoding.ASCII.GetString(data, RedirectPrefix.Length, data.Length - RedirectPrefix.Length)
                    .TrimEnd('\0', '\r', '\n');
            }
            throw new InvalidDataException("Redirect loop in pack while resolving \"" + requested + "\"");
        }

        /// <summary>
        /// Entries shorter than the marker, empty ones included, are never redirects.
        /// </summary>
        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            if (data.Length < prefix.Length)
                return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Also runs from the constructor's failure path, when the index may be only partly filled.
        /// </summary>
        public void Dispose()
        {
            reader.Dispose();
            stream.Dispose();
            index.Clear();
        }

        private struct Entry
        {
            public long Position;
            public int Length;
        }
    }
}
