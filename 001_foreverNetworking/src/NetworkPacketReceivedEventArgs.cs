using System;

namespace forever.Networking
{
    /// <summary>
    /// One decoded packet, raised by the client after transport-level packets are consumed.
    /// </summary>
    public class NetworkPacketReceivedEventArgs : EventArgs
    {
        public NetworkPacketReceivedEventArgs(NetworkPacket.NetworkPacket packet)
        {
            Packet = packet;
        }

        public NetworkPacket.NetworkPacket Packet { get; }
    }
}
