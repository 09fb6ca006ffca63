/*
 * Stores audio recordings as compressed rows in the SQLite table audio_sample. Add writes the
 * sample rate as an Int32 followed by the samples as floats, compresses the result, and streams it
 * into a blob that was first reserved at the exact compressed length. Read fetches the blob and
 * its format code and hands the stream to Parse, which decompresses it and rebuilds the sample
 * array. CreateTableIfMissing must have run on the connection before any other call. Every command
 * joins the optional transaction that the caller passes in.
 */
using Zennorio.Streams.Sqlite;
using Microsoft.Data.Sqlite;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;

using static PortableLumberGrader.Model.DbAudioSamples;

namespace PortableLumberGrader.Model;

/// <summary>
/// Wraps a connection supplied by the caller. This class keeps the connection but has no code that
/// disposes it.
/// </summary>
public class DbAudioSamples
{
    private readonly SqliteConnection connection;

    internal DbAudioSamples(SqliteConnection conn)
    {
        connection = conn ?? throw new ArgumentNullException(nameof(conn));
    }

    internal void CreateTableIfMissing(SqliteTransaction? transaction = null)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;

        // STRICT makes SQLite enforce the column types. The AUTOINCREMENT key is the rowid alias
        // that SqliteBlob addresses later.
        cmd.CommandText =
        """
        CREATE TABLE IF NOT EXISTS "audio_sample" (
            "audio_sample_id" INTEGER NOT NULL,
            "audio_bytes"     BLOB NOT NULL,
            "audio_format"    INTEGER NOT NULL,
            PRIMARY KEY("audio_sample_id" AUTOINCREMENT)
        ) STRICT;
        """;

        SqliteLogging.Log(cmd);

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts an in-memory blob in one statement. Null or empty arrays throw ArgumentException,
    /// and RETURNING hands back the new key.
    /// </summary>
    internal void AddRawBlob
        (byte[] blob,
         int format,
         out int audio_sample_id,
         SqliteTransaction? transaction = null)
    {
        if (blob is null || blob.Length == 0)
            throw new ArgumentException("Invalid byte array!");

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;

        cmd.CommandText =
                """
                INSERT INTO audio_sample ("audio_bytes", "audio_format")
                VALUES ($audio_bytes, $audio_format)
                RETURNING audio_sample_id
                """;
        cmd.Parameters.AddWithValue("$audio_bytes", blob);
        cmd.Parameters.AddWithValue("audio_format", format);

        SqliteLogging.Log(cmd);

        object o = cmd.ExecuteScalar() ?? throw new IOException("INSERT failed!");
        // SQLite returns integers boxed as Int64, so the value is unboxed to long before it is
        // narrowed to int.
        audio_sample_id = (int)(long)o;
    }

    /// <summary>
    /// Inserts a seekable stream without loading it into a byte array. The stream's Length must
    /// equal the number of bytes it will copy.
    /// </summary>
    internal void AddRawBlob
        (Stream blobStream,
         int format,
         out int audio_sample_id,
         SqliteTransaction? transaction = null)
    {
        if (blobStream is null)
            throw new ArgumentNullException(nameof(blobStream));

        if (!blobStream.CanRead)
            throw new ArgumentException("Stream not readable!");
        if (!blobStream.CanSeek)
            throw new ArgumentException("Unable to determine stream length!");

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;

        // zeroblob reserves space of the given size. An incremental blob cannot grow, so the final
        // length has to be known before any data is written.
        cmd.CommandText =
                """
                INSERT INTO audio_sample ("audio_bytes", "audio_format")
                VALUES (zeroblob($data_length), $audio_format)
                RETURNING audio_sample_id
                """;
        cmd.Parameters.AddWithValue("$data_length", blobStream.Length);
        cmd.Parameters.AddWithValue("$audio_format", format);

        SqliteLogging.Log(cmd);

        object o = cmd.ExecuteScalar() ?? throw new IOException("INSERT failed!");
        audio_sample_id = (int)(long)o;

        // Opens the reserved blob of the row just inserted, addressed by its rowid, for writing.
        using var blob = new SqliteBlob(connection, "audio_sample", "audio_bytes", audio_sample_id);

        // Rewinding makes the copy start at the first byte, so the bytes written match the Length
        // that was reserved.
        blobStream.Position = 0;
        blobStream.CopyTo(blob);
    }

    /// <summary>
    /// Passes the stored stream and its format code to the callback. The stream and the reader are
    /// disposed when the method returns, so the callback must consume the stream before returning.
    /// A missing id throws KeyNotFoundException.
    /// </summary>
    internal void ReadRawBlob
        (int audio_sample_id,
         Action<Stream, int> readRawBlob,
         SqliteTransaction? transaction = null)
    {
        if (readRawBlob is null)
            throw new ArgumentNullException(nameof(readRawBlob));

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;

        cmd.CommandText =
                """
                SELECT audio_bytes, audio_format FROM audio_sample
                WHERE audio_sample_id = $audio_sample_id
                """;
        cmd.Parameters.AddWithValue("$audio_sample_id", audio_sample_id);

        SqliteLogging.Log(cmd);

        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new KeyNotFoundException($"Could not find audio_sample_id == {audio_sample_id}!");

        int format = r.GetInt32(1);
        using var rawStream = r.GetStream(0);

        readRawBlob(rawStream, format);
    }

    public void Add
        (int sampleRate,
         float[] samples,
         out AudioSample audioSample,
         SqliteTransaction? transaction = null)
    {
        using Stream uncompressed = AudioSample.ToStream(0, sampleRate, samples);
        uncompressed.Position = 0;

        AddRawBlob(uncompressed, 0, out int audio_sample_id, transaction);
        audioSample = new AudioSample(audio_sample_id, sampleRate, samples);
    }

    /// <summary>
    /// ReadRawBlob either throws or runs the callback, so ret is always assigned when control
    /// reaches the return.
    /// </summary>
    public AudioSample Read
        (int audio_sample_id,
         SqliteTransaction? transaction = null)
    {
        AudioSample? ret = null;
        ReadRawBlob(audio_sample_id, (rawStream, format) =>
        {
            ret = AudioSample.Parse(audio_sample_id, rawStream, format);
        }, transaction);
        return ret!;
    }

    public record AudioSample
        (int DatabaseId, int SampleRate, float[] Samples)
    {
        #region SERIALIZATION/DESERIALIZATION TO/FROM STREAM:

        /// <summary>
        /// Rejects any format other than 0, a non-positive sample rate, and empty samples.
        /// BinaryWriter writes little-endian data, so a rate of 44100 with three samples gives 4 +
        /// 3×4 = 16 bytes before compression.
        /// </summary>
        internal static Stream ToStream
            (int format, int sampleRate, float[] samples)
        {
            if (format != Format_RawSampleRateAndSamples_Zstd9) throw new ArgumentException($"Unknown format: {format}!");

            if (sampleRate <= 0)
                throw new ArgumentOutOfRangeException(nameof(sampleRate));

            if (samples is null || samples.Length == 0)
                throw new ArgumentException("No samples!");

            using var memoryStream = new MemoryStream();
            // leaveOpen keeps memoryStream usable after the writer is disposed, which flushes the
            // writer's data into it.
            using (var writer = new BinaryWriter(memoryStream, Encoding.ASCII, leaveOpen: true))
            {        
                writer.Write(sampleRate);
                foreach (var item in samples) writer.Write(item);
            }
            memoryStream.Position = 0;

            return memoryStream.ToCompressedStream(DbCompressionOptions.Zstd9);
        }

        /// <summary>
        /// Decompresses the stream, reads the Int32 sample rate, and then reads floats until
        /// EndOfStreamException ends the loop. A trailing fragment shorter than four bytes is
        /// dropped.
        /// </summary>
        internal static AudioSample Parse
            (int audio_sample_id,
             Stream compressedStream,
             int format)
        {
            if (format != Format_RawSampleRateAndSamples_Zstd9) throw new ArgumentException($"Unknown format: {format}!");

            using var uncompressedStream = compressedStream.ToUncompressedStream(DbCompressionOptions.Zstd9);
            using var reader = new BinaryReader(uncompressedStream);

            int sampleRate = reader.ReadInt32();

            var samples = new List<float>();
            while (true)
            {
                try
                {
                    samples.Add(reader.ReadSingle());
                }
                catch (EndOfStreamException)
                {
                    break;
                }
            }

            return new AudioSample
                (audio_sample_id,
                sampleRate,
                samples.ToArray());
        }

        #endregion SERIALIZATION/DESERIALIZATION TO/FROM STREAM.
    }

    #region SERIALIZATION FORMAT:

    /// <summary>
    /// The value stored in audio_format. ToStream and Parse accept this format only.
    /// </summary>
    private const int Format_RawSampleRateAndSamples_Zstd9 = 0;

    #endregion SERIALIZATION FORMAT.
}
