// Stand-in for the Zennorio.Streams.Sqlite library (not available here): own code written from its callers.
// Compression is zstd (level 9) from the ZstdSharp.Port package.
using System;
using System.IO;
using ZstdSharp;

namespace Zennorio.Streams.Sqlite
{
    [Flags]
    public enum DbCompressionOptions
    {
        /// <summary>Zstandard at level 9, the one codec used here.</summary>
        Zstd9 = 1,
        /// <summary>Compress only data stored uncompressed; compressed data is left as it is.</summary>
        CompressOnlyUncompressedStreams = 2,
        /// <summary>Lets stored data be replaced by its (lossless) compressed form.</summary>
        AllowLosslessCompression = 4,
    }

    public static class DbCompressionStreamExtensions
    {
        internal const int ZstdLevel = 9;

        /// <summary>
        /// Compresses the stream from its current position to its end into a new seekable stream,
        /// positioned at 0. The source stream is left open.
        /// </summary>
        public static Stream ToCompressedStream(this Stream stream, DbCompressionOptions options)
        {
            var output = new MemoryStream();
            using (var zstd = new CompressionStream(output, ZstdLevel, leaveOpen: true))
                stream.CopyTo(zstd);
            output.Position = 0;
            return output;
        }

        /// <summary>
        /// Decompresses the zstd data from the stream's current position into a new seekable stream,
        /// positioned at 0. The source stream is left open.
        /// </summary>
        public static Stream ToUncompressedStream(this Stream stream, DbCompressionOptions options)
        {
            var output = new MemoryStream();
            using (var zstd = new DecompressionStream(stream, leaveOpen: true))
                zstd.CopyTo(output);
            output.Position = 0;
            return output;
        }
    }
}
