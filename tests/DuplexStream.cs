/*
 * Gives code under test one stream whose reads and writes go to two separate memory buffers, so a
 * request and its reply never overwrite each other.
 */
using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Reads what a test wrote into Input and keeps what the code under test writes in Output.
    /// </summary>
    class DuplexStream : Stream
    {
        public MemoryStream Input { get; } = new MemoryStream();
        public MemoryStream Output { get; } = new MemoryStream();

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        /// <summary>
        /// Reads continue from Input's own position, so a test that fills Input must set its
        /// Position back to 0 before the code under test reads.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => Input.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => Output.Write(buffer, offset, count);
    }
}
