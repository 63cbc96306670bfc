/*
 * Packs a batch of per-entity operations into a versioned binary blob with BinaryWriter and reads
 * it back with BinaryReader, both little-endian. Each operation is a GUID, two integers and a byte
 * payload. Both sides cap the blob at 8 MiB and 4,096 operations and require positive generation
 * and revision numbers.
 */
namespace forever.LiveState;

public sealed class StateSyncBatch
{
    public const int MaxOperations = 4096;
    public const int MaxBytes = 8 * 1024 * 1024;
    public long Generation;
    public long Revision;
    public bool Snapshot;
    public readonly List<StateSyncOperation> Operations = new();
    public byte[] Encode()
    {
        // The header is 22 bytes: version byte 1, Generation, Revision, Snapshot as one byte, and
        // the operation count.
        if (Generation <= 0 || Revision <= 0 || Operations.Count > MaxOperations) throw new FormatException("state_sync_invalid");
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((byte)1); writer.Write(Generation); writer.Write(Revision); writer.Write(Snapshot); writer.Write(Operations.Count);
        foreach (var operation in Operations)
        {
            // Each operation takes 28 fixed bytes (a 16-byte GUID and three 4-byte ints) plus its
            // payload. The check adds that to the bytes written so far, keeping the output within
            // the MaxBytes that Decode accepts.
            if (operation.Payload == null || operation.Payload.Length > MaxBytes || stream.Length + operation.Payload.Length + 28 > MaxBytes)
                throw new FormatException("state_sync_overflow");
            writer.Write(operation.Entity.ToByteArray()); writer.Write(operation.PacketType); writer.Write(operation.DespawnType); writer.Write(operation.Payload.Length); writer.Write(operation.Payload);
        }
        return stream.ToArray();
    }
    public static StateSyncBatch Decode(byte[] payload)
    {
        if (payload == null || payload.Length > MaxBytes) throw new FormatException("state_sync_invalid");
        // Fixed-size reads past the end throw EndOfStreamException, an IOException, which the
        // catch turns into state_sync_truncated.
        try
        {
            using var stream = new MemoryStream(payload, false);
            using var reader = new BinaryReader(stream);
            if (reader.ReadByte() != 1) throw new FormatException("state_sync_version");
            // ReadBoolean treats any non-zero byte as true.
            var batch = new StateSyncBatch { Generation = reader.ReadInt64(), Revision = reader.ReadInt64(), Snapshot = reader.ReadBoolean() };
            int count = reader.ReadInt32();
            if (batch.Generation <= 0 || batch.Revision <= 0 || count is < 0 or > MaxOperations) throw new FormatException("state_sync_invalid");
            for (int index = 0; index < count; index++)
            {
                // ReadBytes returns fewer bytes at the end of input instead of throwing, hence the
                // explicit length check.
                byte[] bytes = reader.ReadBytes(16); if (bytes.Length != 16) throw new FormatException("state_sync_truncated");
                var operation = new StateSyncOperation { Entity = new Guid(bytes), PacketType = reader.ReadInt32(), DespawnType = reader.ReadInt32() };
                // Checked against the bytes left in the stream, so a corrupt length cannot trigger
                // a read larger than the input.
                int length = reader.ReadInt32(); if (length < 0 || length > stream.Length - stream.Position) throw new FormatException("state_sync_truncated");
                operation.Payload = reader.ReadBytes(length); batch.Operations.Add(operation);
            }
            // Leftover bytes after the last operation are rejected.
            if (stream.Position != stream.Length) throw new FormatException("state_sync_trailing");
            return batch;
        }
        catch (IOException error) { throw new FormatException("state_sync_truncated", error); }
    }
}

public sealed class StateSyncOperation
{
    public Guid Entity;
    public int PacketType;
    public int DespawnType;
    /// <summary>
    /// Defaults to an empty array; Encode rejects a null payload.
    /// </summary>
    public byte[] Payload = Array.Empty<byte>();
}
