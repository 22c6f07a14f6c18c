/*
 * Reads and writes the ClientType handshake payload that follows the 12-byte packet header: the
 * type as an int at offset 12 and the name as 32 UTF-8 bytes at offset 16.
 */
using System;
using System.Text;

namespace Collabo
{
    public enum ClientType : int
    {
        Unknown = 0, MoreViz = 1, Hook = 2, Router = 3
    }
    public static class ClientTypePacket
    {
        private const int NameLength = 32;
        public const int Size = NameLength + 4; //1 int32 + char[32] (UTF8)
        public static ClientType GetClientType(byte[] data)
        {
            return (ClientType)BitConverter.ToInt32(data, PacketHeader.Size);
        }
        public static void SetClientType(byte[] data, ClientType clientType)
        {
            BitConverter.TryWriteBytes(new Span<byte>(data, PacketHeader.Size, 4), (int)clientType);
        }

        public static string GetClientName(byte[] data)
        {
            int length = 0;
            // The name ends at the first zero byte or after 32 bytes; for example, "Router" padded
            // with zeros gives length 6.
            for(int i = 0; i < NameLength; ++i)
            {
                if (data[16 + i] == '\0')
                    break;
                ++length;
            }

            if (length == 0)
                return "";
            return Encoding.UTF8.GetString(new Span<byte>(data, 16, length));
        }
    }
}
