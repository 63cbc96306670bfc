/*
 * Turns command envelopes, event records and receipts into self-checking binary frames and back.
 * PayloadWriter and PayloadReader offer the same kind of primitive encoding for arbitrary payload
 * bytes. Each Encode checks its object and writes fields in a fixed order through the private
 * Writer. Frame then wraps the body in an 11-byte little-endian header (magic, kind byte, 16-bit
 * schema, 32-bit body length) and a 4-byte checksum trailer. Decoding starts with Verify, which
 * checks size, magic, checksum and kind before any field is read, and each Decode method then
 * reads fields in exactly the order its Encode wrote them.
 */
using System.Buffers.Binary;
using System.Text;
using forever.Terrain;

namespace forever.LiveState;

public static partial class LiveStateCodec
{
    /// <summary>
    /// Header layout: bytes 0–3 magic, byte 4 frame kind, bytes 5–6 schema version, bytes 7–10 body
    /// length; Frame and Verify use these offsets directly.
    /// </summary>
    public const int HeaderLength = 11;
    /// <summary>
    /// The trailer holds the checksum over header and body, written by Frame and compared by
    /// Verify.
    /// </summary>
    public const int TrailerLength = 4;
    /// <summary>
    /// 4 MiB plus 64 KiB is 4,259,840 bytes: room for the 4 MiB event payload DecodeEvent accepts,
    /// with 64 KiB left for the other fields. Frame, PeekFrameLength and Verify all enforce it.
    /// </summary>
    public const int MaxBodyLength = 4 * 1024 * 1024 + 64 * 1024;
    static readonly byte[] Magic = "FLS1"u8.ToArray();
    /// <summary>
    /// Strict UTF-8 with no byte-order mark, so invalid text throws instead of being replaced;
    /// Reader.String turns that into string_invalid_utf8.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Only schema 1 is supported, and a non-null error string from Validate is raised as a
    /// FrameFormatException before any bytes are written.
    /// </summary>
    public static byte[] Encode(CommandEnvelope command)
    {
        if (command is null) throw new ArgumentNullException(nameof(command));
        if (command.SchemaVersion != 1)
            throw FrameFormatException.Incompatible("schema_version_unsupported");
        string? error = command.Validate();
        if (error is not null) throw new FrameFormatException(error);
        // Starts at 128 bytes plus the payload length; Writer doubles the buffer if more is
        // needed.
        var body = new Writer(128 + command.Payload.Length);
        body.Guid(command.CommandId.Value);
        body.Guid(command.CorrelationId);
        body.Guid(command.CausationId);
        // The count is written as a single byte; DecodeCommand rejects more than 16 dependencies.
        body.U8((byte)command.Dependencies.Count);
        foreach (var dependency in command.Dependencies) body.Guid(dependency.Value);
        body.Guid(command.Actor.Value);
        body.Guid(command.Target.Value);
        body.Region(command.Region);
        body.String(command.SourceShard.Value);
        body.String(command.TargetShard.Value);
        body.I64(command.Epoch.Value);
        // The flag and an 8-byte value are always written, with 0 written when there is no
        // expected revision, so the field has a fixed width. DecodeCommand reads both and keeps
        // the value only when the flag is 1.
        body.U8(command.ExpectedRevision.HasValue ? (byte)1 : (byte)0);
        body.I64(command.ExpectedRevision?.Value ?? 0);
        body.I64(command.SessionSequence);
        body.String(command.TypeKey);
        body.Bytes(command.Payload);
        body.I64(command.IssuedUtcTicks);
        return Frame(FrameKind.Command, command.SchemaVersion, body);
    }

    /// <summary>
    /// Follows the command pattern: schema 1 only, Validate must return null, and the fields are
    /// written in the order DecodeEvent reads them.
    /// </summary>
    public static byte[] Encode(EventRecord record)
    {
        if (record is null) throw new ArgumentNullException(nameof(record));
        if (record.SchemaVersion != 1)
            throw FrameFormatException.Incompatible("schema_version_unsupported");
        string? error = record.Validate();
        if (error is not null) throw new FrameFormatException(error);
        var body = new Writer(128 + record.Payload.Length);
        body.I64(record.Sequence.Value);
        body.Region(record.Region);
        body.String(record.Shard.Value);
        body.I64(record.Epoch.Value);
        body.Guid(record.CausationCommand.Value);
        body.Guid(record.Entity.Value);
        body.I64(record.ResultRevision.Value);
        body.String(record.TypeKey);
        body.Bytes(record.Payload);
        // World time is stored as raw IEEE 754 bits; DecodeEvent rejects NaN, infinities and
        // negative hours.
        body.F64(record.WorldTime.Hours);
        return Frame(FrameKind.Event, record.SchemaVersion, body);
    }

    /// <summary>
    /// Receipts get no Validate step. The only checks are a non-empty command id and a reason key
    /// of at most 128 UTF-16 chars, the same limit DecodeReceipt applies.
    /// </summary>
    public static byte[] Encode(Receipt receipt)
    {
        if (receipt is null) throw new ArgumentNullException(nameof(receipt));
        if (receipt.SchemaVersion != 1)
            throw FrameFormatException.Incompatible("schema_version_unsupported");
        if (receipt.CommandId.IsEmpty) throw new FrameFormatException("command_id_missing");
        if ((receipt.ReasonKey ?? string.Empty).Length > 128)
            throw new FrameFormatException("reason_key_too_long");
        var body = new Writer(96);
        body.Guid(receipt.CommandId.Value);
        // Outcome and durability each go out as one byte; DecodeReceipt accepts only 1–9 and 0–3
        // respectively.
        body.U8((byte)receipt.Outcome);
        // A null reason key is written as an empty string, so it decodes as "" and not as null.
        body.String(receipt.ReasonKey ?? string.Empty);
        body.String(receipt.Shard.Value);
        body.I64(receipt.Epoch.Value);
        body.I64(receipt.Revision.Value);
        body.I64(receipt.FirstEvent.Value);
        body.I64(receipt.LastEvent.Value);
        body.U8((byte)receipt.Durability);
        return Frame(FrameKind.Receipt, receipt.SchemaVersion, body);
    }

    /// <summary>
    /// Lets a caller cutting frames from a byte stream know how much to wait for. -1 means fewer
    /// than 11 header bytes are buffered; otherwise the result is header plus body plus trailer, so
    /// a 100-byte body gives 115. Only the magic and the length cap are checked here, and Verify
    /// later requires the span it gets to be exactly this long.
    /// </summary>
    public static int PeekFrameLength(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < HeaderLength) return -1;
        CheckMagic(buffer);
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(7, 4));
        if (length > MaxBodyLength) throw new FrameFormatException("frame_too_large");
        // The cast cannot overflow because length was just capped at MaxBodyLength.
        return HeaderLength + checked((int)length) + TrailerLength;
    }

    /// <summary>
    /// Runs the full Verify, checksum included, just to report the kind.
    /// </summary>
    public static FrameKind ReadKind(ReadOnlySpan<byte> frame)
    {
        Verify(frame, out FrameKind kind, out _);
        return kind;
    }

    /// <summary>
    /// Dispatches on the verified kind; each Decode method then runs Verify again before reading.
    /// </summary>
    public static object Decode(ReadOnlySpan<byte> frame) => ReadKind(frame) switch
    {
        FrameKind.Command => DecodeCommand(frame),
        FrameKind.Event => DecodeEvent(frame),
        FrameKind.Receipt => DecodeReceipt(frame),
        _ => throw FrameFormatException.Incompatible("frame_kind_unknown"),
    };

    /// <summary>
    /// Reads fields in the order Encode(CommandEnvelope) wrote them and range-checks each one as it
    /// is read, then runs Validate on the finished envelope.
    /// </summary>
    public static CommandEnvelope DecodeCommand(ReadOnlySpan<byte> frame)
    {
        var body = Verify(frame, out FrameKind kind, out ushort schema);
        if (kind != FrameKind.Command) throw new FrameFormatException("frame_kind_mismatch");
        if (schema != 1)
            throw FrameFormatException.Incompatible("schema_version_unsupported");
        var r = new Reader(body);
        var command = new CommandEnvelope { SchemaVersion = schema };
        // The command id and every dependency must be non-empty GUIDs, while correlation and
        // causation ids may be empty.
        command.CommandId = new CommandId(r.NonEmptyGuid());
        command.CorrelationId = r.Guid();
        command.CausationId = r.Guid();
        // Read as one byte, so at most 255 arrive before this check narrows the limit to 16.
        int dependencyCount = r.U8();
        if (dependencyCount > 16)
            throw new FrameFormatException("too_many_dependencies");
        for (int index = 0; index < dependencyCount; index++)
            command.Dependencies.Add(new CommandId(r.NonEmptyGuid()));
        // An all-zero GUID becomes the default EntityId rather than an id wrapping Guid.Empty.
        command.Actor = r.Entity();
        command.Target = r.Entity();
        command.Region = r.Region();
        command.SourceShard = r.Shard();
        command.TargetShard = r.Shard();
        command.Epoch = new AuthorityEpoch(r.NonNegativeI64());
        // Bool accepts only 0 or 1. The revision value is read either way to stay aligned with the
        // encoder, and it must be non-negative even when unused.
        bool hasRevision = r.Bool();
        long revision = r.NonNegativeI64();
        command.ExpectedRevision = hasRevision ? new Revision(revision) : null;
        command.SessionSequence = r.NonNegativeI64();
        // Type keys are capped at 128 chars and command payloads at 1 MiB, both tighter than the
        // frame cap.
        command.TypeKey = r.String(128);
        command.Payload = r.Bytes(1024 * 1024);
        command.IssuedUtcTicks = r.I64();
        r.End();
        string? error = command.Validate();
        if (error is not null) throw new FrameFormatException(error);
        return command;
    }

    /// <summary>
    /// Reads fields in the order Encode(EventRecord) wrote them, checks the world time, then runs
    /// Validate.
    /// </summary>
    public static EventRecord DecodeEvent(ReadOnlySpan<byte> frame)
    {
        var body = Verify(frame, out FrameKind kind, out ushort schema);
        if (kind != FrameKind.Event) throw new FrameFormatException("frame_kind_mismatch");
        if (schema != 1)
            throw FrameFormatException.Incompatible("schema_version_unsupported");
        var r = new Reader(body);
        // Object initializer assignments run in the order written, so these reads consume the body
        // in wire order.
        var record = new EventRecord
        {
            SchemaVersion = schema,
            Sequence = new EventSequence(r.NonNegativeI64()),
            Region = r.Region(),
            Shard = r.Shard(),
            Epoch = new AuthorityEpoch(r.NonNegativeI64()),
        };
        Guid causation = r.Guid();
        // An empty causation GUID maps to the default CommandId, so an event may carry no causing
        // command.
        record.CausationCommand = causation == Guid.Empty ? default : new CommandId(causation);
        record.Entity = r.Entity();
        record.ResultRevision = new Revision(r.NonNegativeI64());
        record.TypeKey = r.String(128);
        // 4 MiB payload cap; together with the other fields it stays under MaxBodyLength.
        record.Payload = r.Bytes(4 * 1024 * 1024);
        double time = r.F64();
        // Checked here because Reader.F64 itself returns any bit pattern.
        if (double.IsNaN(time) || double.IsInfinity(time) || time < 0)
            throw new FrameFormatException("world_time_invalid");
        record.WorldTime = new WorldTime(time);
        r.End();
        string? error = record.Validate();
        if (error is not null) throw new FrameFormatException(error);
        return record;
    }

    /// <summary>
    /// No Validate call follows; the checks below are all that a decoded receipt receives.
    /// </summary>
    public static Receipt DecodeReceipt(ReadOnlySpan<byte> frame)
    {
        var body = Verify(frame, out FrameKind kind, out ushort schema);
        if (kind != FrameKind.Receipt) throw new FrameFormatException("frame_kind_mismatch");
        if (schema != 1)
            throw FrameFormatException.Incompatible("schema_version_unsupported");
        var r = new Reader(body);
        var receipt = new Receipt { SchemaVersion = schema };
        receipt.CommandId = new CommandId(r.NonEmptyGuid());
        byte outcome = r.U8();
        // Unknown enum bytes are reported through Incompatible, like an unsupported schema or
        // kind, while bad values in known fields are plain format errors.
        if (outcome is < 1 or > 9) throw FrameFormatException.Incompatible("outcome_unknown");
        receipt.Outcome = (CommandOutcome)outcome;
        receipt.ReasonKey = r.String(128);
        receipt.Shard = r.Shard();
        receipt.Epoch = new AuthorityEpoch(r.NonNegativeI64());
        receipt.Revision = new Revision(r.NonNegativeI64());
        receipt.FirstEvent = new EventSequence(r.NonNegativeI64());
        receipt.LastEvent = new EventSequence(r.NonNegativeI64());
        byte durability = r.U8();
        if (durability > 3) throw FrameFormatException.Incompatible("durability_unknown");
        receipt.Durability = (Durability)durability;
        r.End();
        // A first event equal to the last passes; only a last event before the first is rejected.
        if (receipt.LastEvent < receipt.FirstEvent) throw new FrameFormatException("event_range_invalid");
        return receipt;
    }

    /// <summary>
    /// Writes magic, kind, schema and body length, copies the body in, then checksums bytes 0 up to
    /// HeaderLength + length and appends the result. The size cap is checked before the array is
    /// allocated.
    /// </summary>
    static byte[] Frame(FrameKind kind, ushort schema, Writer body)
    {
        int length = body.Length;
        if (length > MaxBodyLength) throw new FrameFormatException("frame_too_large");
        byte[] frame = new byte[HeaderLength + length + TrailerLength];
        Magic.CopyTo(frame, 0);
        frame[4] = (byte)kind;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(5, 2), schema);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(7, 4), (uint)length);
        body.CopyTo(frame.AsSpan(HeaderLength, length));
        uint crc = Crc32C.Compute(frame.AsSpan(0, HeaderLength + length));
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(HeaderLength + length, 4), crc);
        return frame;
    }

    /// <summary>
    /// Compares the first four bytes with "FLS1"; both callers have already ensured at least 11
    /// bytes, so indexing stays inside the span.
    /// </summary>
    static void CheckMagic(ReadOnlySpan<byte> buffer)
    {
        for (int index = 0; index < Magic.Length; index++)
            if (buffer[index] != Magic[index]) throw new FrameFormatException("frame_magic_invalid");
    }

    /// <summary>
    /// Checks run in this order: minimum size, magic, length cap, exact length, checksum, then
    /// kind. Because kind comes last, a corrupted kind byte shows up as a checksum mismatch. Only
    /// the body slice is returned.
    /// </summary>
    static ReadOnlySpan<byte> Verify(ReadOnlySpan<byte> frame, out FrameKind kind, out ushort schema)
    {
        if (frame.Length < HeaderLength + TrailerLength) throw new FrameFormatException("frame_truncated");
        CheckMagic(frame);
        byte rawKind = frame[4];
        schema = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(5, 2));
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(7, 4));
        if (length > MaxBodyLength) throw new FrameFormatException("frame_too_large");
        // A frame longer or shorter than header plus body plus trailer is rejected, so each call
        // handles exactly one frame.
        long expected = HeaderLength + length + TrailerLength;
        if (frame.Length < expected) throw new FrameFormatException("frame_truncated");
        if (frame.Length > expected) throw new FrameFormatException("frame_trailing_bytes");
        // These int casts are safe because length is at most MaxBodyLength.
        uint stored = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(HeaderLength + (int)length, 4));
        uint actual = Crc32C.Compute(frame.Slice(0, HeaderLength + (int)length));
        if (stored != actual) throw new FrameFormatException("frame_checksum_mismatch");
        if (rawKind is < 1 or > 3) throw FrameFormatException.Incompatible("frame_kind_unknown");
        kind = (FrameKind)rawKind;
        return frame.Slice(HeaderLength, (int)length);
    }

    /// <summary>
    /// Growable buffer used only to build frame bodies; each method appends one little-endian field
    /// at the end.
    /// </summary>
    sealed class Writer
    {
        byte[] buffer;
        public int Length { get; private set; }
        public Writer(int capacity) => buffer = new byte[Math.Max(16, capacity)];
        /// <summary>
        /// Hands out the next count bytes and advances Length, so the caller must fill the whole
        /// span. Growth doubles until the request fits: a 16-byte buffer with 10 used and 20
        /// requested grows to 32. The checked multiply throws on overflow instead of wrapping.
        /// </summary>
        Span<byte> Reserve(int count)
        {
            if (Length + count > buffer.Length)
            {
                int capacity = buffer.Length;
                while (capacity < Length + count) capacity = checked(capacity * 2);
                Array.Resize(ref buffer, capacity);
            }
            var span = buffer.AsSpan(Length, count);
            Length += count;
            return span;
        }
        public void CopyTo(Span<byte> target) => buffer.AsSpan(0, Length).CopyTo(target);
        public void U8(byte value) => Reserve(1)[0] = value;
        public void I64(long value) => BinaryPrimitives.WriteInt64LittleEndian(Reserve(8), value);
        /// <summary>
        /// Stores the double's bit pattern unchanged, so NaN and infinities are written as they
        /// are.
        /// </summary>
        public void F64(double value) => BinaryPrimitives.WriteInt64LittleEndian(Reserve(8), BitConverter.DoubleToInt64Bits(value));
        public void Guid(Guid value)
        {
            // TryWriteBytes uses the same byte order as Guid.ToByteArray, which the span
            // constructor in Reader.Guid reads back.
            if (!value.TryWriteBytes(Reserve(16))) throw new InvalidOperationException("guid_write_failed");
        }
        public void Bytes(byte[] value)
        {
            // 32-bit signed length prefix, then the raw bytes.
            BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value.Length);
            value.AsSpan().CopyTo(Reserve(value.Length));
        }
        /// <summary>
        /// 16-bit UTF-8 byte-count prefix, then the bytes. Null is written as empty, and text
        /// longer than 65,535 bytes is refused.
        /// </summary>
        public void String(string value)
        {
            value ??= string.Empty;
            int count = Utf8.GetByteCount(value);
            if (count > ushort.MaxValue) throw new FrameFormatException("string_too_long");
            BinaryPrimitives.WriteUInt16LittleEndian(Reserve(2), (ushort)count);
            Utf8.GetBytes(value.AsSpan(), Reserve(count));
        }
        /// <summary>
        /// An empty region is the single byte 0. Any other region is flag 1, a face byte, a depth
        /// byte and an 8-byte path, 11 bytes in all.
        /// </summary>
        public void Region(RegionId region)
        {
            if (region.IsEmpty) { U8(0); return; }
            U8(1); U8(region.Key.Face); U8(region.Key.Depth);
            BinaryPrimitives.WriteUInt64LittleEndian(Reserve(8), region.Key.Path);
        }
    }

    ref partial struct Reader
    {
        readonly ReadOnlySpan<byte> data;
        int position;
        public Reader(ReadOnlySpan<byte> data) { this.data = data; }
        public byte U8() => Take(1)[0];
        /// <summary>
        /// Only 0 and 1 are accepted, so each bool has exactly one encoding.
        /// </summary>
        public bool Bool() { byte raw = U8(); if (raw > 1) throw new FrameFormatException("bool_invalid"); return raw == 1; }
        public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public long NonNegativeI64() { long value = I64(); if (value < 0) throw new FrameFormatException("negative_value"); return value; }
        /// <summary>
        /// Returns any bit pattern, NaN included; callers that need finite values check for
        /// themselves.
        /// </summary>
        public double F64() => BitConverter.Int64BitsToDouble(I64());
        public Guid Guid() => new(Take(16));
        public Guid NonEmptyGuid() { Guid value = Guid(); if (value == System.Guid.Empty) throw new FrameFormatException("id_missing"); return value; }
        public EntityId Entity() { Guid value = Guid(); return value == System.Guid.Empty ? default : new EntityId(value); }
        public byte[] Bytes(int max)
        {
            // Negative lengths and lengths above max are both rejected before any bytes are taken
            // or copied.
            int length = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
            if (length < 0 || length > max) throw new FrameFormatException("payload_too_large");
            return Take(length).ToArray();
        }
        /// <summary>
        /// The prefix counts UTF-8 bytes, but maxChars limits the decoded UTF-16 length, so the
        /// check runs after decoding. For example, 100 two-byte characters take 200 bytes yet pass
        /// a 128-char limit.
        /// </summary>
        public string String(int maxChars)
        {
            int length = BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
            string value;
            try { value = Utf8.GetString(Take(length)); }
            catch (DecoderFallbackException) { throw new FrameFormatException("string_invalid_utf8"); }
            if (value.Length > maxChars) throw new FrameFormatException("string_too_long");
            return value;
        }
        /// <summary>
        /// Shard ids are at most 64 chars. An empty string decodes to the default ShardId, and any
        /// other value must pass ShardId.IsValid.
        /// </summary>
        public ShardId Shard()
        {
            string value = String(64);
            if (value.Length == 0) return default;
            if (!ShardId.IsValid(value)) throw new FrameFormatException("shard_id_invalid");
            return new ShardId(value);
        }
        /// <summary>
        /// Mirrors Writer.Region. The face must be below 20 and the depth within 1..12, and the
        /// path must fit in 2 × depth bits, so depth 4 allows paths 0–255. Depth is checked first,
        /// so the shift is at most 24.
        /// </summary>
        public RegionId Region()
        {
            byte flag = U8();
            if (flag == 0) return default;
            if (flag != 1) throw new FrameFormatException("region_flag_invalid");
            byte face = U8();
            int depth = U8();
            ulong path = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
            if (face >= 20 || depth is < RegionLayout.MinDepth or > RegionLayout.MaxDepth)
                throw new FrameFormatException("region_invalid");
            if (path >> (2 * depth) != 0) throw new FrameFormatException("region_invalid");
            return new RegionId(new ChunkKey(face, depth, path));
        }
    }
}

/// <summary>
/// Little-endian payload writer: each method appends one field and returns this so calls can be
/// chained. Its layouts match the frame Writer, except that F64 refuses non-finite values and
/// errors are ArgumentException rather than FrameFormatException.
/// </summary>
public sealed class PayloadWriter
{
    static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    byte[] buffer;
    public PayloadWriter(int capacity = 64) => buffer = new byte[Math.Max(16, capacity)];
    public int Length { get; private set; }
    Span<byte> Reserve(int count)
    {
        if (Length + count > buffer.Length)
        {
            int capacity = buffer.Length;
            while (capacity < Length + count) capacity = checked(capacity * 2);
            Array.Resize(ref buffer, capacity);
        }
        var span = buffer.AsSpan(Length, count);
        Length += count;
        return span;
    }
    /// <summary>
    /// Copies only the used portion; the internal buffer may be larger.
    /// </summary>
    public byte[] ToArray() => buffer.AsSpan(0, Length).ToArray();
    public void CopyTo(Span<byte> destination) => buffer.AsSpan(0, Length).CopyTo(destination);
    /// <summary>
    /// Bool and Region build on U8 and chain through its return value.
    /// </summary>
    public PayloadWriter U8(byte value) { Reserve(1)[0] = value; return this; }
    public PayloadWriter Bool(bool value) => U8(value ? (byte)1 : (byte)0);
    public PayloadWriter I32(int value) { BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value); return this; }
    public PayloadWriter I64(long value) { BinaryPrimitives.WriteInt64LittleEndian(Reserve(8), value); return this; }
    /// <summary>
    /// Rejecting NaN and infinities here matches PayloadReader.F64, which refuses them on read.
    /// </summary>
    public PayloadWriter F64(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("value_not_finite", nameof(value));
        return I64(BitConverter.DoubleToInt64Bits(value));
    }
    public PayloadWriter Guid(Guid value)
    {
        if (!value.TryWriteBytes(Reserve(16))) throw new InvalidOperationException("guid_write_failed");
        return this;
    }
    public PayloadWriter Entity(EntityId value) => Guid(value.Value);
    public PayloadWriter String(string value)
    {
        value ??= string.Empty;
        int count = Utf8.GetByteCount(value);
        if (count > ushort.MaxValue) throw new ArgumentException("string_too_long", nameof(value));
        BinaryPrimitives.WriteUInt16LittleEndian(Reserve(2), (ushort)count);
        Utf8.GetBytes(value.AsSpan(), Reserve(count));
        return this;
    }
    public PayloadWriter Bytes(ReadOnlySpan<byte> value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value.Length);
        value.CopyTo(Reserve(value.Length));
        return this;
    }
    public PayloadWriter Region(RegionId region)
    {
        if (region.IsEmpty) return U8(0);
        U8(1).U8(region.Key.Face).U8(region.Key.Depth);
        BinaryPrimitives.WriteUInt64LittleEndian(Reserve(8), region.Key.Path);
        return this;
    }
}

/// <summary>
/// Reads fields in the order PayloadWriter wrote them and throws FrameFormatException on every
/// failure. End is meant to be called last to reject leftover bytes.
/// </summary>
public sealed class PayloadReader
{
    static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    readonly byte[] data;
    int position;
    public PayloadReader(byte[] data) { this.data = data ?? throw new ArgumentNullException(nameof(data)); }
    public int Remaining => data.Length - position;
    /// <summary>
    /// Compares against the remaining byte count instead of computing position + count, so a huge
    /// count cannot overflow; negative counts are rejected too.
    /// </summary>
    ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || data.Length - position < count) throw new FrameFormatException("payload_truncated");
        var span = data.AsSpan(position, count);
        position += count;
        return span;
    }
    /// <summary>
    /// Passes only when every byte has been consumed.
    /// </summary>
    public void End() { if (position != data.Length) throw new FrameFormatException("payload_trailing_bytes"); }
    public byte U8() => Take(1)[0];
    public bool Bool() { byte raw = U8(); if (raw > 1) throw new FrameFormatException("bool_invalid"); return raw == 1; }
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public int NonNegativeI32() { int value = I32(); if (value < 0) throw new FrameFormatException("negative_value"); return value; }
    public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public long NonNegativeI64() { long value = I64(); if (value < 0) throw new FrameFormatException("negative_value"); return value; }
    public double F64()
    {
        double value = BitConverter.Int64BitsToDouble(I64());
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new FrameFormatException("value_not_finite");
        return value;
    }
    public Guid Guid() => new(Take(16));
    public EntityId Entity() { Guid value = Guid(); return value == System.Guid.Empty ? default : new EntityId(value); }
    /// <summary>
    /// Entity maps an all-zero GUID to the default id; RequiredEntity additionally refuses that
    /// empty id.
    /// </summary>
    public EntityId RequiredEntity() { EntityId value = Entity(); if (value.IsEmpty) throw new FrameFormatException("id_missing"); return value; }
    /// <summary>
    /// As in the frame reader, maxChars counts decoded UTF-16 chars, not prefix bytes.
    /// </summary>
    public string String(int maxChars)
    {
        int length = BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        string value;
        try { value = Utf8.GetString(Take(length)); }
        catch (DecoderFallbackException) { throw new FrameFormatException("string_invalid_utf8"); }
        if (value.Length > maxChars) throw new FrameFormatException("string_too_long");
        return value;
    }
    public byte[] Bytes(int maxLength)
    {
        int length = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        if (length < 0 || length > maxLength) throw new FrameFormatException("payload_too_large");
        // ToArray copies, so the result does not share the source array.
        return Take(length).ToArray();
    }
    /// <summary>
    /// For element counts written with I32: the value must lie in 0..max, which lets a caller bound
    /// a loop before allocating.
    /// </summary>
    public int Count(int max)
    {
        int value = I32();
        if (value < 0 || value > max) throw new FrameFormatException("count_out_of_range");
        return value;
    }
    /// <summary>
    /// Same rules as Reader.Region. The || short-circuits, so the shift runs only once depth is
    /// known to be 1..12.
    /// </summary>
    public RegionId Region()
    {
        byte flag = U8();
        if (flag == 0) return default;
        if (flag != 1) throw new FrameFormatException("region_flag_invalid");
        byte face = U8();
        int depth = U8();
        ulong path = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        if (face >= 20 || depth is < RegionLayout.MinDepth or > RegionLayout.MaxDepth || path >> (2 * depth) != 0)
            throw new FrameFormatException("region_invalid");
        return new RegionId(new ChunkKey(face, depth, path));
    }
}
