/*
 * Converts packets to and from protobuf bytes through a MemoryStream, with no length prefix.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Runtime.CompilerServices;
using ProtoBuf;

namespace forever.Networking.NetworkPacket
{
    /// <summary>
    /// protobuf-net serialization of <see cref="NetworkPacket"/>.
    /// </summary>
    public static class NetworkPacketSerializer
    {
        public static byte[] ToBytes(this NetworkPacket packet)
        {
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, packet);
            return stream.ToArray();
        }

        public static NetworkPacket FromBytes(byte[] data)
        {
            using var stream = new MemoryStream(data);
            // The whole buffer is read as one message, so any framing has to be removed first.
            return Serializer.Deserialize<NetworkPacket>(stream);
        }
    }
}
