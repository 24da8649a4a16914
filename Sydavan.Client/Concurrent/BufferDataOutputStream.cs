using System;
using System.IO;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Writes into a memory buffer. A growable output lets the buffer grow; a fixed one keeps to
    /// the buffer's capacity and, instead of growing, drops the write that does not fit and every
    /// write after it, and reports IsOverflown until Reset.
    /// </summary>
    internal class BufferDataOutputStream : Stream
    {
        private MemoryStream _buffer;
        private bool _growable;
        private bool _overflown;

        private BufferDataOutputStream(MemoryStream buffer, bool growable)
        {
            _buffer = buffer;
            _growable = growable;
        }

        public static BufferDataOutputStream WrapWithOutput(MemoryStream buffer, bool growable = false)
        {
            return new BufferDataOutputStream(buffer, growable);
        }

        public MemoryStream Buffer
        {
            get
            {
                return _buffer;
            }
        }

        public Stream BaseStream
        {
            get
            {
                return _buffer;
            }
        }

        /// <summary>
        /// The stream a serializer writes into; its writes are checked like Write.
        /// </summary>
        public Stream GetStream()
        {
            return this;
        }

        /// <summary>
        /// Starts over at position 0 with the whole capacity as the length, and clears the
        /// overflow.
        /// </summary>
        public void Reset()
        {
            _buffer.Position = 0;
            _buffer.SetLength(_buffer.Capacity);
            _overflown = false;
        }

        public bool IsOverflown()
        {
            return _overflown;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!_overflown && !_growable && _buffer.Position + count > _buffer.Capacity)
            {
                _overflown = true;
            }
            if (!_overflown)
            {
                _buffer.Write(buffer, offset, count);
            }
        }

        #region Stream members

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { return _buffer.Length; }
        }

        public override long Position
        {
            get { return _buffer.Position; }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
