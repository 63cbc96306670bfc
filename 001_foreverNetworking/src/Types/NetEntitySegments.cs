/*
 * Frames each NetEntityData as a protobuf-net message with a varint length prefix under field
 * number 1, so segments appended back to back into one payload stream can be read in sequence.
 */
using System.IO;
using ProtoBuf;

namespace forever.Networking.Types
{
    /// <summary>Shared framing for entity spawn/despawn segments.</summary>
    public static class NetEntitySegments
    {
        public static byte[] Encode(NetEntityData entity)
        {
            using (MemoryStream stream = new MemoryStream(96))
            { Serializer.SerializeWithLengthPrefix(stream, entity, PrefixStyle.Base128, 1); return stream.ToArray(); }
        }

        public static void Append(MemoryStream payload, byte[] segment) { payload.Write(segment, 0, segment.Length); }
    }
}
