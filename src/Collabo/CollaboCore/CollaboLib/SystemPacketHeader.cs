/*
 * Reads the fields of a System packet payload after the 12-byte header: a 16-byte GUID at bytes
 * 12-27, a reserved flag at 28 and a new-session flag at 29, so Size 18 is 16 + 1 + 1.
 */
using System;

namespace Collabo
{
    public static class SystemPacketHeader
    {
        public const int Size = 18;
        public static Guid GetGuid(byte[] data)
        {
            byte[] guidData = new byte[16];
            for (int i = 0; i < 16; ++i)
            {
                guidData[i] = data[i + PacketHeader.Size];
            }
            return new Guid(guidData);
        }
        public static bool GetReserved(byte[] data) { return data[28] > 0; }
        public static void SetReserved(byte[] data, byte val) { data[28] = val; }
        /// <summary>
        /// Any nonzero byte counts as a new session.
        /// </summary>
        public static bool GetNewSession(byte[] data) { return data[29] > 0; }
        public static void SetNewSession(byte[] data, byte val) { data[29] = val; }
    }
}
