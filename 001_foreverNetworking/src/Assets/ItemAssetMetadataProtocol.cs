/*
 * Defines a chunked wire protocol that carries the full set of item model asset records from a
 * sender to a receiver. The receiver sends a one-byte request. The sender checks the set with
 * Validate, serializes it with protobuf-net, and splits the bytes into data packets. Every packet
 * repeats the transfer id, the SHA-256 of the whole content, its length and the chunk count. An
 * ItemAssetMetadataAssembler takes packets one at a time through Accept, rebuilds the buffer,
 * verifies the hash, then decodes and re-validates the set, reporting each step as an
 * ItemAssetMetadataResult. An error packet from EncodeError carries a short lowercase reason key
 * and ends the transfer when accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using forever.Networking.Equipment;
using ProtoBuf;

namespace forever.Networking.Assets
{
    /// <summary>Dedicated model-metadata transfer.</summary>
    public static class ItemAssetMetadataProtocol
    {
        public const byte Version = 1, DataKind = 1, ErrorKind = 2;
        /// <summary>
        /// MaxChunks equals ChunkCount(MaxTotalBytes): 16,777,216 / 49,152 = 341.33, rounded up to
        /// 342. MaxReasonBytes keeps a reason's length within the single length byte of an error
        /// packet.
        /// </summary>
        public const int MaxChunkBytes = 48 * 1024, MaxTotalBytes = 16 * 1024 * 1024, MaxChunks = 342, MaxReasonBytes = 64;
        /// <summary>
        /// Data packet layout: version and kind at 0-1, transfer id at 2, content hash at 18, total
        /// length as Int32 at 50, chunk index as UInt16 at 54, and chunk count as UInt16 at 56.
        /// Chunk bytes start at 58.
        /// </summary>
        public const int DataHeaderBytes = 2 + 16 + 32 + 4 + 2 + 2;
        /// <summary>
        /// The assembler measures this from the first chunk of a transfer, not per chunk.
        /// </summary>
        public static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(60);
        public static IReadOnlyList<string> ModelAssetNames { get; } = BuildNames();
        public const string PrefabRoot = "Assets/ThirdParty/Designer/Generated/";
        /// <summary>
        /// Joins one fixed key with every equipment asset key and every resource model key, drops
        /// duplicates, and turns each into a prefab path under PrefabRoot. It sorts ordinally so
        /// the list order is stable.
        /// </summary>
        private static IReadOnlyList<string> BuildNames()
        {
            var keys = new HashSet<string>(StringComparer.Ordinal) { "designer_anastasita_bag_01" };
            foreach (EquippableItem item in EquipmentCatalog.All) { keys.Add(item.AssetKey); }
            foreach (string key in ItemModelCatalog.ResourceModels.Values) { keys.Add(key); }
            return keys.Select(key => PrefabRoot + key + ".prefab").OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }
        public static byte[] EncodeRequest() => new[] { Version };
        public static void DecodeRequest(byte[] payload)
        {
            if (payload == null || payload.Length != 1 || payload[0] != Version)
            { throw new FormatException("Invalid item asset metadata request."); }
        }
        /// <summary>
        /// Throws rather than sending when the id is empty or Validate reports a problem, so only a
        /// set that passes Validate gets chunked.
        /// </summary>
        public static IReadOnlyList<byte[]> EncodeAssets(Guid transferId, NetAssetDataSet assets)
        {
            if (transferId == Guid.Empty) throw new ArgumentException("Transfer id required.", nameof(transferId));
            string invalid = Validate(assets); if (invalid.Length > 0) throw new InvalidDataException(invalid);
            byte[] content; using (MemoryStream m = new MemoryStream()) { Serializer.Serialize(m, assets); content = m.ToArray(); }
            return EncodeContent(transferId, content, Version, MaxTotalBytes, MaxChunkBytes);
        }
        /// <summary>
        /// Example: 100,000 content bytes with 49,152-byte chunks give count (100,000 + 49,151) /
        /// 49,152 = 3, with chunks of 49,152, 49,152 and 1,696 bytes. BinaryWriter writes integers
        /// little-endian, the order Accept reads.
        /// </summary>
        internal static IReadOnlyList<byte[]> EncodeContent(Guid transferId, byte[] content, byte version, int maxTotalBytes, int chunkBytes)
        {
            // Empty content is refused because the receiver rejects a total of zero as a bad
            // header.
            if (content.Length == 0 || content.Length > maxTotalBytes) throw new InvalidDataException("payload_limit");
            byte[] hash; using (SHA256 sha = SHA256.Create()) { hash = sha.ComputeHash(content); }
            int count = (content.Length + chunkBytes - 1) / chunkBytes; List<byte[]> packets = new List<byte[]>(count);
            for (int i = 0; i < count; i += 1)
            {
                int offset = i * chunkBytes, length = Math.Min(chunkBytes, content.Length - offset);
                byte[] packet = new byte[DataHeaderBytes + length];
                using (MemoryStream m = new MemoryStream(packet))
                using (BinaryWriter w = new BinaryWriter(m))
                { w.Write(version); w.Write(DataKind); w.Write(transferId.ToByteArray()); w.Write(hash); w.Write(content.Length); w.Write((ushort)i); w.Write((ushort)count); w.Write(content, offset, length); w.Flush(); packets.Add(packet); }
            }
            return packets;
        }
        /// <summary>
        /// Error packet layout: version, ErrorKind, a 16-byte transfer id, one length byte at 18,
        /// then the ASCII reason, for 19 plus the reason length in total.
        /// </summary>
        public static byte[] EncodeError(Guid transferId, string reason)
        {
            if (!IsReason(reason)) throw new ArgumentException("Invalid reason key.", nameof(reason));
            byte[] text = Encoding.ASCII.GetBytes(reason), packet = new byte[19 + text.Length]; packet[0] = Version; packet[1] = ErrorKind;
            Buffer.BlockCopy(transferId.ToByteArray(), 0, packet, 2, 16); packet[18] = (byte)text.Length; Buffer.BlockCopy(text, 0, packet, 19, text.Length);
            return packet;
        }
        public static int ChunkCount(int totalBytes) => (totalBytes + MaxChunkBytes - 1) / MaxChunkBytes;
        /// <summary>
        /// Allows 1 to 64 characters, each a lowercase ASCII letter or underscore, so ASCII
        /// encoding loses nothing and the length fits in one byte.
        /// </summary>
        public static bool IsReason(string reason) => !string.IsNullOrEmpty(reason) && reason.Length <= MaxReasonBytes && reason.All(c => c >= 'a' && c <= 'z' || c == '_');
        /// <summary>
        /// Returns an empty string when the set is valid, otherwise asset_invalid, asset_duplicate
        /// or asset_missing. It stops at the first failing asset.
        /// </summary>
        public static string Validate(NetAssetDataSet assets)
        {
            if (assets == null) return "asset_invalid";
            HashSet<string> expectedNames = new HashSet<string>(ModelAssetNames, StringComparer.OrdinalIgnoreCase), names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); HashSet<Guid> ids = new HashSet<Guid>();
            foreach (NetAssetData asset in assets.Assets)
            {
                if (asset == null || string.IsNullOrEmpty(asset.Name) || !expectedNames.Contains(asset.Name)) return "asset_invalid";
                Guid id; if (!Guid.TryParseExact(asset.Id, "D", out id) || id == Guid.Empty || string.IsNullOrWhiteSpace(asset.assetBundleName)) return "asset_invalid";
                if (!names.Add(asset.Name) || !ids.Add(id)) return "asset_duplicate";
            }
            // Every name was in the expected set and none repeated, so equal counts mean each
            // expected name appeared exactly once.
            if (names.Count != expectedNames.Count) return "asset_missing"; return "";
        }
    }
    /// <summary>
    /// Outcome of one Accept or CheckTimeout call. Assets is set only for Complete, and Reason is
    /// empty unless the status is Failed.
    /// </summary>
    public sealed class ItemAssetMetadataResult
    {
        public ItemAssetMetadataStatus Status { get; private set; }
        public Guid TransferId { get; private set; }
        public NetAssetDataSet Assets { get; private set; }
        public string Reason { get; private set; }
        internal ItemAssetMetadataResult(ItemAssetMetadataStatus status, Guid transferId, NetAssetDataSet assets, string reason) { Status = status; TransferId = transferId; Assets = assets; Reason = reason; }
    }
    public sealed class ItemAssetMetadataAssembler
    {
        private readonly byte version; private readonly int maxTotalBytes, chunkBytes; private readonly bool ordered;
        private readonly Func<byte[], NetAssetDataSet> decode; private readonly Func<NetAssetDataSet, string> validate;
        /// <summary>
        /// While a transfer is in progress buffer is non-null, and received marks which chunk
        /// indexes have been copied.
        /// </summary>
        private Guid transferId; private byte[] hash, buffer; private bool[] received; private int count, receivedCount; private DateTime startedUtc;
        /// <summary>
        /// Holds ids of up to 16 finished, failed or replaced transfers, so that late packets from
        /// them get stale_transfer instead of starting a new transfer.
        /// </summary>
        private readonly Queue<Guid> retiredOrder = new Queue<Guid>(); private readonly HashSet<Guid> retired = new HashSet<Guid>(); private const int RetiredLimit = 16;
        public ItemAssetMetadataAssembler() : this(ItemAssetMetadataProtocol.Version, ItemAssetMetadataProtocol.MaxTotalBytes, ItemAssetMetadataProtocol.MaxChunkBytes, false, DecodeDefault, ItemAssetMetadataProtocol.Validate) { }
        internal ItemAssetMetadataAssembler(byte version, int maxTotalBytes, int chunkBytes, bool ordered, Func<byte[], NetAssetDataSet> decode, Func<NetAssetDataSet, string> validate)
        { this.version = version; this.maxTotalBytes = maxTotalBytes; this.chunkBytes = chunkBytes; this.ordered = ordered; this.decode = decode; this.validate = validate; }
        private static NetAssetDataSet DecodeDefault(byte[] bytes) { using (MemoryStream m = new MemoryStream(bytes, false)) { return Serializer.Deserialize<NetAssetDataSet>(m); } }
        /// <summary>
        /// Returns null when nothing is in progress or the transfer is still within
        /// TransferTimeout. A clock earlier than startedUtc also counts as expired. Accept checks
        /// time only when a packet arrives, so a stalled transfer ends only when this is polled.
        /// </summary>
        public ItemAssetMetadataResult CheckTimeout(DateTime utcNow) { return buffer != null && (utcNow < startedUtc || utcNow - startedUtc > ItemAssetMetadataProtocol.TransferTimeout) ? Fail(transferId, "expired") : null; }
        public bool InProgress { get { return buffer != null; } }
        /// <summary>
        /// Unlike Clear, this also forgets every retired id.
        /// </summary>
        public void Reset() { transferId = Guid.Empty; hash = null; buffer = null; received = null; count = receivedCount = 0; retired.Clear(); retiredOrder.Clear(); }
        /// <summary>
        /// Every Failed result except stale_transfer goes through Fail, which discards whatever
        /// transfer is in progress, even when the packet's id differs from it.
        /// </summary>
        public ItemAssetMetadataResult Accept(byte[] payload, DateTime utcNow)
        {
            if (payload == null || payload.Length < 19 || payload[0] != version) return Fail(Guid.Empty, "malformed");
            Guid id = new Guid(Slice(payload, 2, 16)); if (id == Guid.Empty) return Fail(id, "malformed");
            // The reason is used only when the length byte matches the packet size and the text
            // passes IsReason; otherwise malformed is reported.
            if (payload[1] == ItemAssetMetadataProtocol.ErrorKind) { int n = payload[18]; string reason = payload.Length == 19 + n ? Encoding.ASCII.GetString(payload, 19, n) : ""; return Fail(id, ItemAssetMetadataProtocol.IsReason(reason) ? reason : "malformed"); }
            if (payload[1] != ItemAssetMetadataProtocol.DataKind || payload.Length <= ItemAssetMetadataProtocol.DataHeaderBytes) return Fail(id, "malformed");
            // Returns without calling Fail, so a late packet of a retired transfer leaves the
            // current transfer untouched.
            if (retired.Contains(id)) return new ItemAssetMetadataResult(ItemAssetMetadataStatus.Failed, id, null, "stale_transfer");
            // BitConverter reads in host byte order, while the sender writes little-endian.
            if (!BitConverter.IsLittleEndian) return Fail(id, "malformed");
            byte[] tHash = Slice(payload, 18, 32); int total = BitConverter.ToInt32(payload, 50), index = BitConverter.ToUInt16(payload, 54), expected = BitConverter.ToUInt16(payload, 56);
            // Example: a total of 100,000 requires an expected count of 3 and an index of 0, 1 or
            // 2.
            if (total <= 0 || total > maxTotalBytes || expected != (total + chunkBytes - 1) / chunkBytes || index >= expected) return Fail(id, "chunk_header");
            if (ordered && (id != transferId || buffer == null) && index != 0) return Fail(id, "chunk_order");
            // A new id starts a new transfer and retires any transfer already in progress. Later
            // packets must repeat the same total, count and hash.
            if (id != transferId || buffer == null) { if (buffer != null) Retire(transferId); transferId = id; hash = tHash; buffer = new byte[total]; received = new bool[expected]; count = expected; receivedCount = 0; startedUtc = utcNow; }
            else if (buffer.Length != total || count != expected || !hash.SequenceEqual(tHash)) return Fail(id, "header_mismatch");
            if (utcNow - startedUtc > ItemAssetMetadataProtocol.TransferTimeout || utcNow < startedUtc) return Fail(id, "expired");
            if (received[index]) return Fail(id, "duplicate_chunk"); if (ordered && index != receivedCount) return Fail(id, "chunk_order");
            // For index 2 of a 100,000-byte total, offset is 98,304 and length is 1,696. Every
            // other chunk must be exactly chunkBytes long.
            int offset = index * chunkBytes, length = Math.Min(chunkBytes, total - offset); if (payload.Length - ItemAssetMetadataProtocol.DataHeaderBytes != length) return Fail(id, "chunk_size");
            Buffer.BlockCopy(payload, ItemAssetMetadataProtocol.DataHeaderBytes, buffer, offset, length); received[index] = true;
            // Duplicate indexes were rejected above, so reaching count means every chunk arrived.
            if (++receivedCount < count) return new ItemAssetMetadataResult(ItemAssetMetadataStatus.Incomplete, id, null, "");
            byte[] content = buffer, expectedHash = hash; byte[] actual; using (SHA256 sha = SHA256.Create()) { actual = sha.ComputeHash(content); }
            if (!actual.SequenceEqual(expectedHash)) return Fail(id, "hash_mismatch");
            // Only these exception types become malformed_content; any other exception from decode
            // propagates to the caller.
            NetAssetDataSet assets; try { assets = decode(content); } catch (Exception ex) when (ex is ProtoException || ex is IOException || ex is InvalidDataException || ex is InvalidOperationException || ex is OverflowException || ex is ArgumentException) { return Fail(id, "malformed_content"); }
            string invalid = validate(assets); if (invalid.Length > 0) return Fail(id, invalid);
            Clear(id); return new ItemAssetMetadataResult(ItemAssetMetadataStatus.Complete, id, assets, "");
        }
        private ItemAssetMetadataResult Fail(Guid id, string reason) { Clear(id); return new ItemAssetMetadataResult(ItemAssetMetadataStatus.Failed, id, null, reason); }
        /// <summary>
        /// Retires both the current transfer and the finished id, which may differ, while keeping
        /// earlier retired ids.
        /// </summary>
        private void Clear(Guid finished) { if (buffer != null) Retire(transferId); transferId = Guid.Empty; hash = null; buffer = null; received = null; count = receivedCount = 0; Retire(finished); }
        /// <summary>
        /// Once there are more than 16 entries, the oldest is dropped, and its packets would then
        /// start a fresh transfer.
        /// </summary>
        private void Retire(Guid id) { if (id == Guid.Empty || !retired.Add(id)) return; retiredOrder.Enqueue(id); if (retiredOrder.Count > RetiredLimit) retired.Remove(retiredOrder.Dequeue()); }
        private static byte[] Slice(byte[] source, int offset, int length) { byte[] r = new byte[length]; Buffer.BlockCopy(source, offset, r, 0, length); return r; }
    }
}
