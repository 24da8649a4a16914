using System.IO;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Reads from a buffer in place: InnerMemoryStream is the wrapped stream itself, so its
    /// position is shared with the caller's.
    /// </summary>
    internal class ByteBufferInputStream
    {
        private MemoryStream _innerMemoryStream;

        public ByteBufferInputStream(MemoryStream innerMemoryStream)
        {
            _innerMemoryStream = innerMemoryStream;
        }

        public MemoryStream InnerMemoryStream
        {
            get
            {
                return _innerMemoryStream;
            }
        }
    }
}
