/*
 * Holds a peer's MAC, IP address, name, numeric status and a count, each publicly settable.
 */
namespace LorleNia
{
    class DeviceInfo
    {
        public string peerMac { get; set; }
        public string peerIP { get; set; }
        public string peerName { get; set; }
        public int peerStatus { get; set; }
        public int Count { get; set; }
    }
}
