/*
 * A snapshot of one client's name, type, ID, rates in bytes per second and total bytes, filled by
 * Core.ReturnClientStatsList for display.
 */
namespace Collabo
{
    public struct Stats
    {
        public string ClientName { get; set; }
        public uint Id { get; set; }
        public string Status { get; set; }
        public int BandWidthSend { get; set; }
        public int BandWidthReceived { get; set; }
        public long TotalBytesTransfered { get; set; }
        public ClientType Type { get; set; }
    }
}
