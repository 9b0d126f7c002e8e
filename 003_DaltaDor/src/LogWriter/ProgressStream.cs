/*
 * Counts bytes as they are written. ProgressStream forwards reads, seeks, length and position to
 * the stream it wraps. After each buffer write that the wrapped stream accepts, it raises
 * BytesWritten with a ProgressStreamReportEventArgs carrying the byte count of that one write. It
 * keeps no running total, so subscribers add up the counts themselves to follow progress.
 */
using System;
using System.IO;

namespace DaltaDor.LogWriter
{
    /// <summary>
    /// Arguments of ProgressStream.BytesWritten: the bytes of the write just made.
    /// </summary>
    public class ProgressStreamReportEventArgs : EventArgs
    {
        public int BytesMoved { get; private set; }

        public ProgressStreamReportEventArgs(int p_BytesMoved)
        {
            BytesMoved = p_BytesMoved;
        }
    }

    /// <summary>
    /// Wraps another stream, forwards every member to it and raises BytesWritten after each write.
    /// </summary>
    public class ProgressStream : Stream
    {
        /// <summary>
        /// The caller owns this stream. Dispose is not overridden, so disposing the wrapper leaves
        /// this stream open.
        /// </summary>
        private readonly Stream m_InnerStream;

        public event ProgressStreamReportDelegate BytesWritten;

        public ProgressStream(Stream p_InnerStream)
        {
            m_InnerStream = p_InnerStream;
        }

        public override bool CanRead => m_InnerStream.CanRead;
        public override bool CanSeek => m_InnerStream.CanSeek;
        public override bool CanWrite => m_InnerStream.CanWrite;
        public override long Length => m_InnerStream.Length;

        public override long Position
        {
            get { return m_InnerStream.Position; }
            set { m_InnerStream.Position = value; }
        }

        public override void Flush()
        {
            m_InnerStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return m_InnerStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return m_InnerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            m_InnerStream.SetLength(value);
        }

        /// <summary>
        /// Only this overload raises the event. Other write paths report only where Stream's base
        /// implementations forward to it.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            m_InnerStream.Write(buffer, offset, count);
            // The event is raised only after the inner write returns, so a write that throws
            // reports nothing. The count is the requested length, which Stream.Write either writes
            // in full or throws on. Handlers run synchronously on the writing thread, and a
            // handler that throws makes Write throw after the data is already written.
            BytesWritten?.Invoke(this, new ProgressStreamReportEventArgs(count));
        }
    }
}
