// Stand-in for the Zennorio.Utils library (not available here): own code written from its callers.
using System;
using System.IO;

namespace Zennorio.Utils
{
    /// <summary>
    /// Keeps a file open for its lifetime so other processes can't take it, while the share mode
    /// still lets other handles (SQLite, a save stream) use it.
    /// </summary>
    public sealed class FileLocker : IDisposable
    {
        /// <summary>An OS refusal (file in use, access denied, missing folder) worth showing to the user as is.</summary>
        public sealed class UserFacingIOException : IOException
        {
            public UserFacingIOException(string osErrorMessage, Exception innerException)
                : base(osErrorMessage, innerException)
            {
                this.OsErrorMessage = osErrorMessage;
            }

            public string OsErrorMessage { get; }
        }

        readonly FileStream stream;
        readonly bool deleteOnClose;
        bool isDisposed;

        FileLocker(FileStream stream, string fullPath, bool deleteOnClose)
        {
            this.stream = stream;
            this.FullPath = fullPath;
            this.deleteOnClose = deleteOnClose;
        }

        public string FullPath { get; }

        /// <param name="writeAccess">Opens the handle for writing even when the mode alone would not need it.</param>
        /// <param name="deleteOnClose">Deletes the file on <see cref="Dispose(bool)"/> with true.</param>
        /// <exception cref="UserFacingIOException">The OS or runtime refused to open the file.</exception>
        public static FileLocker Lock(string path, FileMode mode, bool writeAccess, bool deleteOnClose, bool sequentialScan, bool hidden, FileShare share)
        {
            var fullPath = Path.GetFullPath(path);
            // Every mode apart from Open may create or truncate the file, which needs write access.
            var access = writeAccess || mode != FileMode.Open ? FileAccess.ReadWrite : FileAccess.Read;
            var options = sequentialScan ? FileOptions.SequentialScan : FileOptions.None;
            FileStream stream;
            try
            {
                stream = new FileStream(fullPath, mode, access, share, 4096, options);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new UserFacingIOException(ex.Message, ex);
            }

            if (hidden)
            {
                try
                {
                    File.SetAttributes(fullPath, File.GetAttributes(fullPath) | FileAttributes.Hidden);
                }
                catch (Exception ex)
                {
                    ZennorioUtils.RaiseSilentError(nameof(FileLocker), "Failed to hide file: " + fullPath, ex);
                }
            }
            return new FileLocker(stream, fullPath, deleteOnClose);
        }

        /// <summary>
        /// Empties the locked file as <see cref="FileMode.Create"/> would and returns a writable
        /// stream over it. Disposing the returned stream keeps the lock.
        /// </summary>
        public Stream SimulateCreate()
        {
            this.stream.SetLength(0);
            this.stream.Position = 0;
            return new NonClosingStream(this.stream);
        }

        /// <summary>Both paths made absolute, compared case-insensitively; two nulls are the same.</summary>
        public static bool IsSamePath(string a, string b)
        {
            if (a == null || b == null)
                return a == null && b == null;
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        static string Normalize(string path) =>
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public void Dispose() => Dispose(true);

        /// <param name="normalClose">False on failure paths: the file stays on disk even with deleteOnClose.</param>
        public void Dispose(bool normalClose)
        {
            if (this.isDisposed)
                return;
            this.isDisposed = true;
            this.stream.Dispose();
            if (normalClose && this.deleteOnClose)
            {
                try
                {
                    File.Delete(this.FullPath);
                }
                catch (Exception ex)
                {
                    ZennorioUtils.RaiseSilentError(nameof(FileLocker), "Failed to delete file on close: " + this.FullPath, ex);
                }
            }
        }

        /// <summary>Passes everything to the locked stream, but only flushes it on dispose.</summary>
        sealed class NonClosingStream : Stream
        {
            readonly Stream inner;

            public NonClosingStream(Stream inner)
            {
                this.inner = inner;
            }

            public override bool CanRead => this.inner.CanRead;
            public override bool CanSeek => this.inner.CanSeek;
            public override bool CanWrite => this.inner.CanWrite;
            public override long Length => this.inner.Length;
            public override long Position { get => this.inner.Position; set => this.inner.Position = value; }
            public override void Flush() => this.inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => this.inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => this.inner.Seek(offset, origin);
            public override void SetLength(long value) => this.inner.SetLength(value);
            public override void Write(byte[] buffer, int offset, int count) => this.inner.Write(buffer, offset, count);

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    this.inner.Flush();
                base.Dispose(disposing);
            }
        }
    }
}
