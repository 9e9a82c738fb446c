using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace EcuTool
{
    /// <summary>
    /// Raw Deflate without a zlib or gzip header, carried as Base64; Decompress expects that
    /// format.
    /// </summary>
    internal static class StringCompressor
    {
        /// <summary>Compresses the string.</summary>
        /// <param name="uncompressedString">The string.</param>
        /// <returns>The compressed string in Base64.</returns>
        public static string Compress(string uncompressedString)
        {
            byte[] compressedBytes;

            // Null input throws from GetBytes; an empty string still yields a result that
            // decompresses back to empty.
            using (var uncompressedStream = new MemoryStream(Encoding.UTF8.GetBytes(uncompressedString)))
            {
                using (var compressedStream = new MemoryStream())
                {
                    // setting the leaveOpen parameter to true to ensure that compressedStream 
                    // will not be closed when compressorStream is disposed
                    // this allows compressorStream to close and flush its buffers to compressedStream
                    // and guarantees that compressedStream.ToArray() can be called afterward
                    // although MSDN documentation states that ToArray() can be called on a closed MemoryStream,
                    // I don't want to rely on that very odd behavior should it ever change
                    using (var compressorStream = new DeflateStream(compressedStream, CompressionLevel.Fastest, true))
                    {
                        // Fastest only trades size for speed; the output format is the same for
                        // any level.
                        uncompressedStream.CopyTo(compressorStream);
                    }

                    // call compressedStream.ToArray() after the enclosing DeflateStream has closed and flushed its buffer
                    // to compressedStream
                    compressedBytes = compressedStream.ToArray();
                }
            }
            return Convert.ToBase64String(compressedBytes);
        }

        /// <summary>Decompresses the string.</summary>
        /// <param name="compressedString">The string to decompress (Base64).</param>
        /// <returns>The decompressed string (UTF8).</returns>
        public static string? Decompress(string compressedString)
        {
            // Invalid Base64, corrupt data or null input all return null rather than throw, so
            // callers must check.
            try
            {
                byte[] decompressedBytes;

                // Disposed along with the DeflateStream, which does not leave it open.
                var compressedStream = new MemoryStream(Convert.FromBase64String(compressedString));

                using (var decompressorStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    using (var decompressedStream = new MemoryStream())
                    {
                        decompressorStream.CopyTo(decompressedStream);

                        decompressedBytes = decompressedStream.ToArray();
                    }
                }
                // Invalid UTF-8 sequences become replacement characters rather than throwing.
                return Encoding.UTF8.GetString(decompressedBytes);
            }
            catch
            {
                return null;
            }
        }
    }
}
