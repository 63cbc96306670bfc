/*
 * Packages a set of buildable assets for network transfer and checks them on both ends.
 * EncodeAssets validates the set and serializes it with protobuf into a size-capped buffer. It
 * then gzips that into a second capped buffer and passes the bytes to
 * ItemAssetMetadataProtocol.EncodeContent. On receipt, BuildableAssetsAssembler delegates to an
 * ItemAssetMetadataAssembler built from this class's version, limits, Decode and Validate, so a
 * decoded set must pass the same rules as a sent one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace forever.Networking.Assets
{
    public static class BuildableAssetsProtocol
    {
        public const byte Version = 2; public const int MaxAssets = 2048;
        public const int MaxCompressedBytes = 64 * 1024 * 1024;
        public const int MaxDecompressedBytes = 64 * 1024 * 1024;
        public const int MaxPacketBytes = 49 * 1024;
        /// <summary>
        /// Works out to 50176 - 58 = 50118 bytes per chunk. Both the encoder and the assembler use
        /// this value, so they agree on chunk size.
        /// </summary>
        public const int ChunkBytes = MaxPacketBytes - 58;
        public static readonly TimeSpan TransferTimeout = ItemAssetMetadataProtocol.TransferTimeout;
        public static byte[] EncodeRequest() => new byte[] { Version };
        public static bool ValidRequest(byte[] payload) => payload != null && payload.Length == 1 && payload[0] == Version;
        /// <summary>
        /// Returns an empty string when the set is acceptable, else an error code. Ids must parse
        /// as hyphenated "D" GUIDs and must not be all zeros. Duplicates are judged by the parsed
        /// GUID and by name ignoring case, so "Wall" and "wall" collide.
        /// </summary>
        public static string Validate(NetAssetDataSet assets)
        {
            if (assets == null || assets.Assets.Count > MaxAssets) return "asset_limit";
            var ids = new HashSet<Guid>(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var asset in assets.Assets)
            {
                if (asset == null || !asset.isBuildable || !Guid.TryParseExact(asset.Id, "D", out var id) || id == Guid.Empty
                    || string.IsNullOrWhiteSpace(asset.Name) || string.IsNullOrWhiteSpace(asset.assetBundleName)) return "asset_invalid";
                if (!ids.Add(id) || !names.Add(asset.Name)) return "asset_duplicate";
            }
            return "";
        }
        public static IReadOnlyList<byte[]> EncodeAssets(Guid transferId, NetAssetDataSet assets)
        {
            if (transferId == Guid.Empty) throw new ArgumentException("Transfer id required.", nameof(transferId));
            var valid = Validate(assets);
            if (valid.Length != 0) throw new InvalidDataException(valid);
            using (var raw = new LimitedMemoryStream(MaxDecompressedBytes))
            {
                // Position is reset so the CopyTo below reads the serialized bytes from the start.
                ProtoBuf.Serializer.Serialize(raw, assets); raw.Position = 0;
                using (var compressed = new LimitedMemoryStream(MaxCompressedBytes))
                {
                    // The gzip stream is disposed before ToArray runs, which flushes its final
                    // block into compressed; leaveOpen keeps compressed readable after that.
                    using (var gzip = new GZipStream(compressed, CompressionLevel.Optimal, leaveOpen: true)) raw.CopyTo(gzip);
                    return ItemAssetMetadataProtocol.EncodeContent(
                        transferId, compressed.ToArray(), Version, MaxCompressedBytes, ChunkBytes);
                }
            }
        }
        public static byte[] EncodeError(Guid transferId, string reason)
        {
            if (transferId == Guid.Empty) throw new ArgumentException("Transfer id required.", nameof(transferId));
            var payload = ItemAssetMetadataProtocol.EncodeError(transferId, reason);
            // Stamps byte 0 with this protocol's Version, the same byte EncodeRequest sends on its
            // own.
            payload[0] = Version;
            return payload;
        }
        internal static NetAssetDataSet Decode(byte[] compressed)
        {
            // Inflating into a LimitedMemoryStream means a payload that expands past 64 MiB throws
            // payload_limit during CopyTo instead of growing the buffer without bound.
            using (var input = new MemoryStream(compressed, writable: false)) using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new LimitedMemoryStream(MaxDecompressedBytes))
            {
                gzip.CopyTo(output, 8192); output.Position = 0; return ProtoBuf.Serializer.Deserialize<NetAssetDataSet>(output);
            }
        }
        private sealed class LimitedMemoryStream : MemoryStream
        {
            private readonly int limit;
            internal LimitedMemoryStream(int limit) { this.limit = limit; }
            public override void Write(byte[] buffer, int offset, int count) { Guard(count); base.Write(buffer, offset, count); }
            public override void Write(ReadOnlySpan<byte> buffer) { Guard(buffer.Length); base.Write(buffer); }
            public override void WriteByte(byte value) { Guard(1); base.WriteByte(value); }
            public override void SetLength(long value) { if (value < 0 || value > limit) throw new InvalidDataException("payload_limit"); base.SetLength(value); }
            /// <summary>
            /// Compares against limit - count rather than Position + count, so the sum cannot
            /// overflow. For example, with limit 67108864, writing 8 bytes at Position 67108860
            /// throws because 67108860 &gt; 67108856.
            /// </summary>
            private void Guard(int count) { if (count < 0 || Position > limit - count) throw new InvalidDataException("payload_limit"); }
        }
    }

    public sealed class BuildableAssetsAssembler
    {
        public bool InProgress => inner.InProgress;
        public void Reset() => inner.Reset();
        public ItemAssetMetadataResult Accept(byte[] payload, DateTime utcNow)
            => inner.Accept(payload, utcNow);
        public ItemAssetMetadataResult CheckTimeout(DateTime utcNow) => inner.CheckTimeout(utcNow);
        /// <summary>
        /// Shares the Version, size cap, ChunkBytes, Decode and Validate that the sending side
        /// uses, so both ends apply one set of rules.
        /// </summary>
        private readonly ItemAssetMetadataAssembler inner = new ItemAssetMetadataAssembler(
            BuildableAssetsProtocol.Version, BuildableAssetsProtocol.MaxCompressedBytes,
            BuildableAssetsProtocol.ChunkBytes, ordered: true, BuildableAssetsProtocol.Decode,
            BuildableAssetsProtocol.Validate);
    }
}
