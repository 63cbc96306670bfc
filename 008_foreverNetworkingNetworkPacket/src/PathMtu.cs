using System;

namespace forever.Networking.NetworkPacket
{
    /// <summary>
    /// Path-MTU discovery constants and wire codec.
    /// </summary>
    public static class PathMtu
    {
        /// <summary>
        /// Upper bound accepted by Effective; larger measurements fall back to Minimum.
        /// </summary>
        public const int Default = 1500;
        /// <summary>IPv6 requires every link to carry 1280 bytes (RFC 8200 §5).</summary>
        public const int Minimum = 1280;

        /// <summary>RFC 768.</summary>
        public const int UdpHeader = 8;
        /// <summary>IP header without options.</summary>
        public static int IpHeader(bool ipv6) => ipv6 ? 40 : 20;
        public const int TcpHeader = 32;   // 20-byte TCP + 12 for common TS/SACK options

        /// <summary>Probe sizes, largest first.</summary>
        public static readonly int[] Candidates = { 1500, 1492, 1480, 1460, 1440,
                                                    1420, 1400, 1360, 1280 };

        /// <summary>Header bytes in the probe payload, ahead of the zero padding.</summary>
        public const int ProbeHeaderBytes = 4;

        /// <summary>
        /// The measured path MTU when it lies between <see cref="Minimum"/> and
        /// <see cref="Default"/>; otherwise <see cref="Minimum"/>.
        /// </summary>
        public static int Effective(int measured) =>
            measured >= Minimum && measured <= Default ? measured : Minimum;

        /// <summary>UDP payload for a datagram of the given path MTU.</summary>
        public static int UdpPayload(int mtu, bool ipv6) =>
            Effective(mtu) - IpHeader(ipv6) - UdpHeader;

        /// <summary>Payload of one TCP segment for the given path MTU.</summary>
        public static int TcpSegmentPayload(int mtu, bool ipv6) =>
            Effective(mtu) - IpHeader(ipv6) - TcpHeader;

        /// <summary>True when <paramref name="mtu"/> is an actual probe candidate.</summary>
        public static bool IsCandidate(int mtu) =>
            Array.IndexOf(Candidates, mtu) >= 0;

        /// <summary>
        /// Builds a serialized <c>PacketType.MtuProbe</c> packet whose size equals the
        /// UDP payload for <paramref name="mtu"/>; the padding is adjusted until the
        /// serialized size matches.
        /// </summary>
        public static byte[] BuildProbe(int mtu, bool ipv6, int sessionId)
        {
            // UdpPayload(1500, false) is 1472 and UdpPayload(1500, true) is 1452. An out-of-range
            // mtu such as 9000 is sized as 1280.
            var budget = UdpPayload(mtu, ipv6);
            // The first guess leaves 16 bytes for the envelope. Padding never goes below 4, so the
            // header bytes always fit.
            var padding = Math.Max(ProbeHeaderBytes, budget - 16);
            // Each pass corrects the padding by the size difference. The length prefix of
            // PacketData can gain or lose a byte as padding changes, so one pass may miss.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var pad = new byte[padding];
                // Bytes 0..3 carry the requested mtu little-endian, the value Read returns.
                pad[0] = (byte)mtu;
                pad[1] = (byte)(mtu >> 8);
                pad[2] = (byte)(mtu >> 16);
                pad[3] = (byte)(mtu >> 24);
                var bytes = new NetworkPacket
                {
                    PacketType = (int)PacketType.MtuProbe,
                    SessionId = sessionId,
                    PacketData = pad
                }.ToBytes();
                if (bytes.Length == budget)
                    return bytes;
                padding = Math.Max(ProbeHeaderBytes, padding + budget - bytes.Length);
            }
            throw new InvalidOperationException(
                "Could not size an MTU probe for " + mtu + " bytes.");
        }

        /// <summary>
        /// A probe's advertised candidate (bytes 0..3 LE), or 0 when the payload is
        /// not a plausible probe.
        /// </summary>
        public static int Read(byte[] payload)
        {
            if (payload == null || payload.Length < ProbeHeaderBytes)
                return 0;
            var mtu = payload[0] | (payload[1] << 8) | (payload[2] << 16) | (payload[3] << 24);
            // Only exact candidate values count, so arbitrary payloads mostly read as 0.
            return IsCandidate(mtu) ? mtu : 0;
        }

        /// <summary>Bare-payload form of the probe's answer.</summary>
        public static byte[] Report(int mtu) =>
            new[] { (byte)mtu, (byte)(mtu >> 8), (byte)(mtu >> 16), (byte)(mtu >> 24) };
    }
}
