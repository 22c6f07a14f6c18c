/*
 * Reads and writes the fields of the 12-byte header that starts every packet. The type is a ushort
 * at bytes 0-1, byte 2 is a disposable flag, byte 3 is reserved, bytes 4-7 hold the source ID and
 * bytes 8-11 the payload size. Disposable packets are relayed but never cached or counted.
 */
using System;

namespace Collabo
{
    public enum PacketType : ushort
    {
        ClientCount= 0x8000, ClientLimit= 0x8001, ClientDenied= 0x8002, ClientName= 0x8003, ClientType= 0x8004, System= 0xFFFF
    }

    public static class PacketHeader
    {
        public const int Size = 12;
        public const int MaxPayload = 33554432;
        /// <summary>
        /// Equals MaxPayload plus the 12-byte header.
        /// </summary>
        public const int MaxTotalSize = 33554444;
        public const uint SourceIDSystem = 0xFFFFFFFF;

        public static PacketType GetPacketType(byte[] data)
        {
            return (PacketType)BitConverter.ToUInt16(data, 0);
        }
        public static void SetPacketType(byte[] data, PacketType packetType)
        {
            // The array converts to a span, so this writes at bytes 0-1.
            BitConverter.TryWriteBytes(data, (ushort)packetType);
        }

        /// <summary>
        /// Any nonzero byte reads as true.
        /// </summary>
        public static bool GetDisposible(byte[] data) { return BitConverter.ToBoolean(data, 2); }
        public static void SetDisposable(byte[] data, bool disposable) { data[2] = Convert.ToByte(disposable); }

        public static byte GetReserved(byte[] data) { return data[3]; }

        public static uint GetSourceID(byte[] data)
        {
            return BitConverter.ToUInt32(data, 4);
        }
        public static void SetSourceID(byte[] data, uint sourceID)
        {
            BitConverter.TryWriteBytes(new Span<byte>(data, 4, 4), sourceID);
        }

        public static int GetPayloadSize(byte[] data)
        {
            return BitConverter.ToInt32(data, 8);
        }

        public static void SetPayloadSize(byte[] data, int size)
        {
            BitConverter.TryWriteBytes(new Span<byte>(data, 8, 4), size);
        }
        /// <summary>
        /// Example: a payload size of 100 gives 112.
        /// </summary>
        public static int GetTotalSize(byte[] data)
        {
            return GetPayloadSize(data) + Size;
        }
    }
}
