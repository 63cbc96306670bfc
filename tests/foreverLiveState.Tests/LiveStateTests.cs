/*
 * Covers the live-state wire format and the command ledger. It tests the state sync batch encoding
 * and its strict length checks, and the cursor that tracks generation and revision and asks for
 * one resync per gap. It also tests the ledger's admission and durability rules, and the framed
 * codec with its magic and CRC-32C checksum. Command builds a fixed envelope in which only the id
 * and payload vary. Two envelopes with one id and different payloads can therefore collide.
 */
using System.Buffers.Binary;
using forever.LiveState;
using forever.Terrain;

public class LiveStateTests
{
    /// <summary>
    /// Each call gets a fresh actor id, so per-actor sequence checks need an envelope that reuses
    /// an earlier command's Actor.
    /// </summary>
    static CommandEnvelope Command(CommandId id, string payload) => new CommandEnvelope
    {
        CommandId = id, Actor = new EntityId(Guid.NewGuid()), TypeKey = "build.place",
        Region = new RegionLayout(RegionLayout.DefaultDepth).Locate(new Vec3d(120, 4000, -75)),
        SourceShard = new ShardId("shard-a"), Epoch = AuthorityEpoch.First, SessionSequence = 1,
        Payload = System.Text.Encoding.UTF8.GetBytes(payload), IssuedUtcTicks = 638000000000000000,
    };

    [Fact]
    public void StateSyncBatchRoundTripsAndRefusesTrailingBytes()
    {
        var batch = new StateSyncBatch { Generation = 3, Revision = 9, Snapshot = true };
        batch.Operations.Add(new StateSyncOperation { Entity = Guid.NewGuid(), PacketType = 12, DespawnType = 2, Payload = new byte[] { 1, 2, 3 } });
        byte[] bytes = batch.Encode();
        var back = StateSyncBatch.Decode(bytes);
        Assert.Equal((3L, 9L, true), (back.Generation, back.Revision, back.Snapshot));
        Assert.Equal(batch.Operations[0].Entity, back.Operations[0].Entity);
        Assert.Equal(new byte[] { 1, 2, 3 }, back.Operations[0].Payload);
        // One extra byte after a valid batch is refused with its own message key.
        Assert.Equal("state_sync_trailing", Assert.Throws<FormatException>(() => StateSyncBatch.Decode([.. bytes, 0])).Message);
        // One missing byte is refused with a different key from the trailing case.
        Assert.Equal("state_sync_truncated", Assert.Throws<FormatException>(() => StateSyncBatch.Decode(bytes[..^1])).Message);
    }

    [Fact]
    public void StateSyncCursorAsksOneResyncPerGap()
    {
        var cursor = new StateSyncCursor();
        StateSyncBatch Batch(long generation, long revision, bool snapshot = false) =>
            new StateSyncBatch { Generation = generation, Revision = revision, Snapshot = snapshot };
        // A snapshot sets the starting point at generation 1, revision 5.
        Assert.Equal(StateSyncResult.Applied, cursor.Accept(Batch(1, 5, true)));
        Assert.Equal(StateSyncResult.Applied, cursor.Accept(Batch(1, 6)));
        // A repeat of the last applied revision is ignored.
        Assert.Equal(StateSyncResult.Ignored, cursor.Accept(Batch(1, 6)));
        // Jumping from 6 to 8 skips revision 7, so a resync is asked for.
        Assert.Equal(StateSyncResult.ResyncRequired, cursor.Accept(Batch(1, 8)));
        // While stale, later deltas are ignored instead of asking for a second resync.
        Assert.Equal(StateSyncResult.Ignored, cursor.Accept(Batch(1, 9)));
        Assert.True(cursor.Stale);
        // A snapshot in a new generation is applied and restarts the count at revision 1.
        Assert.Equal(StateSyncResult.Applied, cursor.Accept(Batch(2, 1, true)));
        // Going from 1 to 3 is a gap again, this time in the new generation.
        Assert.Equal(StateSyncResult.ResyncRequired, cursor.Accept(Batch(2, 3)));
    }

    [Fact]
    public void LedgerAdmitsOnceAnswersDuplicateAndRefusesConflict()
    {
        var ledger = new CommandLedger();
        var id = CommandId.New();
        var command = Command(id, "wall");
        Admission first = ledger.Admit(command);
        // This actor has no history and the command carries session sequence 1, so sequence 2 is
        // expected next.
        Assert.Equal((AdmissionKind.New, 2L), (first.Kind, first.ExpectedSequence));
        ledger.Complete(new Receipt { CommandId = id, Outcome = CommandOutcome.Executed, FirstEvent = new EventSequence(4), LastEvent = new EventSequence(5) });
        // Admitting the same command again answers with the stored receipt instead of running it
        // twice.
        Admission again = ledger.Admit(command);
        Assert.Equal(AdmissionKind.Duplicate, again.Kind);
        Assert.Equal((CommandOutcome.Executed, 5L), (again.Receipt!.Outcome, again.Receipt.LastEvent.Value));
        var conflicting = Command(id, "tower");
        // The same id with a different payload is a conflict, not a duplicate.
        Assert.Equal(AdmissionKind.IdConflict, ledger.Admit(conflicting).Kind);
        // A different command from the same actor reusing sequence 1 is stale, since 2 is
        // expected.
        Assert.Equal(AdmissionKind.SequenceStale, ledger.Admit(new CommandEnvelope { CommandId = CommandId.New(), Actor = command.Actor, TypeKey = "x", SessionSequence = 1 }).Kind);
        // Durability rises only for executed receipts whose last event is covered (inclusive).
        Assert.Equal(0, ledger.MarkDurable(new EventSequence(4), Durability.Mirror));
        // At event 5 the one receipt is covered, so the count returned is 1.
        Assert.Equal(1, ledger.MarkDurable(new EventSequence(5), Durability.Mirror));
        ledger.TryGet(id, out Receipt? stored);
        Assert.Equal(Durability.Mirror, stored!.Durability);
    }

    [Fact]
    public void CommandFrameRoundTripsAndAFlippedByteFailsItsChecksum()
    {
        var command = Command(CommandId.New(), "wall");
        byte[] frame = LiveStateCodec.Encode(command);
        // The frame opens with the four ASCII bytes FLS1.
        Assert.Equal("FLS1"u8.ToArray(), frame[..4]);
        var back = LiveStateCodec.DecodeCommand(frame);
        Assert.Equal((command.CommandId, command.Region, command.TypeKey), (back.CommandId, back.Region, back.TypeKey));
        // The decoded region's string form equals the original region's Id.
        Assert.Equal(command.Region.Id, back.Region.ToString());
        // Flipping one bit leaves the frame's length intact, so the checksum is what catches the
        // change.
        frame[20] ^= 0x40;
        Assert.Equal("frame_checksum_mismatch", Assert.Throws<FrameFormatException>(() => LiveStateCodec.DecodeCommand(frame)).ReasonKey);
    }

    [Fact]
    public void FrameBodyReaderRefusesTrailingAndMissingBytes()
    {
        byte[] frame = LiveStateCodec.Encode(new Receipt { CommandId = CommandId.New(), Outcome = CommandOutcome.Accepted });
        // Re-frame the body one byte longer and one byte shorter, with a valid length and checksum.
        byte[] Reframe(int change)
        {
            // The body is the frame minus an 11-byte header and a 4-byte trailing checksum,
            // adjusted by change.
            int body = frame.Length - 15 + change;
            byte[] copy = new byte[15 + body];
            // A shorter body copies one byte less. A longer body copies the whole original body
            // and leaves a zero byte at its end.
            frame.AsSpan(0, Math.Min(11 + body, frame.Length - 4)).CopyTo(copy);
            // The length field at offset 7 is rewritten to match the new body.
            BinaryPrimitives.WriteUInt32LittleEndian(copy.AsSpan(7), (uint)body);
            // A fresh CRC-32C over header and body follows the body, so only the payload reader
            // has grounds to refuse.
            BinaryPrimitives.WriteUInt32LittleEndian(copy.AsSpan(11 + body), Crc32C.Compute(copy.AsSpan(0, 11 + body)));
            return copy;
        }
        Assert.Equal("payload_trailing_bytes", Assert.Throws<FrameFormatException>(() => LiveStateCodec.DecodeReceipt(Reframe(1))).ReasonKey);
        Assert.Equal("payload_truncated", Assert.Throws<FrameFormatException>(() => LiveStateCodec.DecodeReceipt(Reframe(-1))).ReasonKey);
    }
}
