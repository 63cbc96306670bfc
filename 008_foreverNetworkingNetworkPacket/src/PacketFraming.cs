using System;
using System.IO;
using System.Runtime;
using static System.Buffer;

namespace forever.Networking.NetworkPacket
{
    /// <summary>
    /// Length-prefixed packet framing. Stream transports coalesce and split
    /// writes, so messages must be self-delimited.
    /// </summary>
    public static class PacketFraming
    {
        /// <summary>4-byte little-endian length prefix.</summary>
        public const int HeaderSize = 4;

        /// <summary>Hard cap on one frame's payload (64 MB).</summary>
        public const int MaxFrameBytes = 64 * 1024 * 1024;

        /// <summary>
        /// Frame one packet payload: 4-byte little-endian length + bytes. Packets
        /// over the hard cap are refused.
        /// </summary>
        public static byte[] Frame(byte[] payload)
        {
            // Empty is refused because ReadFrame treats length 0 as corrupt, so such a frame could
            // never be read back.
            if (payload == null || payload.Length == 0)
                throw new ArgumentException("Empty packet payload.", "payload");
            if (payload.Length > MaxFrameBytes)
                throw new ArgumentOutOfRangeException(
                    "payload", "Packet payload exceeds the frame limit.");
            var framed = new byte[HeaderSize + payload.Length];
            // E.g. a 300-byte payload gets the header 2C 01 00 00.
            WriteInt32(framed, payload.Length);
            BlockCopy(payload, 0, framed, HeaderSize, payload.Length);
            return framed;
        }

        /// <summary>
        /// Read one frame's payload. Returns null on a clean EOF before any
        /// header byte (peer closed); throws on a truncated or corrupt frame.
        /// </summary>
        public static byte[] ReadFrame(Stream stream)
        {
            var header = new byte[HeaderSize];
            var read = ReadUpTo(stream, header, HeaderSize);
            // Zero bytes means the peer closed between frames; 1 to 3 bytes means it closed
            // mid-header.
            if (read == 0) return null;
            if (read < HeaderSize)
                throw new EndOfStreamException("Stream ended inside a frame header.");
            // Read as a signed int: a set high bit gives a negative length, which the check below
            // rejects.
            var length = header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24);
            // Checked before allocating, so a corrupt header cannot force a huge buffer.
            if (length <= 0 || length > MaxFrameBytes)
                throw new InvalidDataException(
                    "Invalid frame length " + length + ".");
            var payload = new byte[length];
            if (ReadUpTo(stream, payload, length) < length)
                throw new EndOfStreamException("Stream ended inside a frame payload.");
            return payload;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked. This loops until count or EOF, so a short
        /// total means EOF.
        /// </summary>
        static int ReadUpTo(Stream stream, byte[] buffer, int count)
        {
            var total = 0;
            while (total < count)
            {
                var read = stream.Read(buffer, total, count - total);
                if (read == 0) break;
                total += read;
            }
            return total;
        }

        static void WriteInt32(byte[] buffer, int value)
        {
            buffer[0] = (byte)value;
            buffer[1] = (byte)(value >> 8);
            buffer[2] = (byte)(value >> 16);
            buffer[3] = (byte)(value >> 24);
        }
    }
}
