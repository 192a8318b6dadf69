using App.Core;

namespace Fatx
{
    /// <summary>
    /// The configuration in the first 1 KB of a USB device's Data0000, big-endian: the size of the
    /// Content Partition's file area (8 bytes); the rest of the kilobyte is zero.
    /// </summary>
    public sealed class ConfigurationFile
    {
        public long ContentPartitionFileAreaSize { get; internal set; }

        public FatxDevice Device { get; internal set; }

        internal void Read(BinaryReaderEx reader)
        {
            ContentPartitionFileAreaSize = reader.ReadInt64();
        }

        internal void Write(BinaryWriterEx writer)
        {
            writer.Write(ContentPartitionFileAreaSize);
        }
    }
}
