// Stand-in for Telerik's Telerik.Windows.Zip: a deflate stream handed on to System.IO.Compression.
using System.IO;
using System.IO.Compression;

namespace Telerik.Windows.Zip
{
    public enum StreamOperationMode
    {
        Write
    }

    public enum CompressionLevel
    {
        Level9,
        Best
    }

    public class DeflateSettings
    {
        public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Best;
    }

    /// <summary>Deflates what is written to it into the base stream, which stays open.</summary>
    public class CompressedStream : DeflateStream
    {
        public CompressedStream(Stream baseStream, StreamOperationMode mode, DeflateSettings settings)
            : base(baseStream, System.IO.Compression.CompressionLevel.SmallestSize, true)
        {
        }
    }
}
