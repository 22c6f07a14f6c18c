/*
 * A fixed buffer for assembling one packet of up to MaxTotalSize bytes, with Count marking how
 * many bytes are filled.
 */
namespace Collabo
{
    public class PacketBuffer
    {
        private readonly byte[] m_buffer = new byte[PacketHeader.MaxTotalSize];
        public const int Capacity = PacketHeader.MaxTotalSize;
        public int Count { get; set; }
        public byte[] Data => m_buffer;

        public int FreeSpace() { return Capacity - Count; }

        /// <summary>
        /// Moves the bytes from offset up to Count down to the front; for example, Count 20 with
        /// offset 12 leaves 8 bytes and Count 8.
        /// </summary>
        public void CopyToStart(int offset)
        {
            System.Buffer.BlockCopy(m_buffer, offset, m_buffer, 0, Count - offset);
            Count -= offset;
        }
    }
}
