/*
 * Wraps another stream so that I/O failures are reported through a task instead of thrown. Read,
 * Write and Flush catch any exception from the inner stream and complete the task returned by
 * UntilException, and ForceException completes it on demand. Seek, SetLength and the properties
 * pass straight through without catching.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Cosmoteer.Server
{
    class CatchableStream : Stream
    {
        public override bool CanRead { get { return mStream.CanRead; } }
        public override bool CanSeek { get { return mStream.CanSeek; } }
        public override bool CanWrite { get { return mStream.CanWrite; } }
        public override long Length { get { return mStream.Length; } }

        private readonly Stream mStream;
        /// <summary>
        /// Completed at most once, because TrySetResult makes repeated failures or forced
        /// completions harmless.
        /// </summary>
        readonly TaskCompletionSource<object> mUntilException = new TaskCompletionSource<object>();

        public override long Position
        {
            get { return mStream.Position; }
            set { mStream.Position = value; }
        }

        public CatchableStream(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            mStream = stream;
        }

        public Task UntilException() => mUntilException.Task;
        public void ForceException() => mUntilException.TrySetResult(null);

        public override void Flush()
        {
            try { mStream.Flush(); }
            catch { mUntilException.TrySetResult(null); }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return mStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            mStream.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // On failure it returns 0, which a caller such as StreamReader treats as end of
            // stream.
            try { return mStream.Read(buffer, offset, count); }
            catch { mUntilException.TrySetResult(null); return 0; }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            try { mStream.Write(buffer, offset, count); }
            catch { mUntilException.TrySetResult(null); }
        }
    }
}
