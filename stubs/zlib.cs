// Stand-in for the zlib stream library, which cannot be had here. The work is done by
// SharpZipLib: with a level, what is written is compressed in zlib format; without one, what is
// written is zlib data and comes out decompressed. Both finish on Dispose.
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace zlib
{
    public static class zlibConst
    {
        public const int Z_DEFAULT_COMPRESSION = -1;
    }

    public class ZOutputStream : Stream
    {
        private readonly Stream output;
        private readonly DeflaterOutputStream deflater;
        private readonly MemoryStream compressed;

        public ZOutputStream(Stream output, int level)
        {
            this.output = output;
            deflater = new DeflaterOutputStream(output, new Deflater(level));
            deflater.IsStreamOwner = false;
        }

        public ZOutputStream(Stream output)
        {
            this.output = output;
            compressed = new MemoryStream();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (deflater != null) deflater.Write(buffer, offset, count);
            else compressed.Write(buffer, offset, count);
        }

        /// <summary>
        /// The wrapped stream is flushed but left open, unlike the library's ZOutputStream, whose
        /// Close also closes the stream it writes to.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (deflater != null) deflater.Dispose();
                else
                {
                    compressed.Position = 0;
                    using (InflaterInputStream inflater = new InflaterInputStream(compressed))
                        inflater.CopyTo(output);
                }
                output.Flush();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new System.NotSupportedException(); } }
        public override long Position { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }
        /// <summary>
        /// Flush does nothing here, unlike the library's Flush, which flushes the wrapped stream.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) { throw new System.NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new System.NotSupportedException(); }
        public override void SetLength(long value) { throw new System.NotSupportedException(); }
    }
}
