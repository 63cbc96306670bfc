/*
 * Binary serialisation of vegetation delta batches, plus the step that applies a decoded batch to
 * a VegetationDeltaSet. Encode writes a header (format version, an optional clock-domain byte, a
 * replace-all flag, the server time and an entry count) followed by fixed-layout entries. Decode
 * reads the same layout back and accepts both header forms. Apply either replaces the whole set or
 * applies the entries one by one. WorldMilliseconds turns hour values into the millisecond stamps
 * these entries carry.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace forever.Terrain
{
    public static class VegetationDeltaCodec
    {
        public enum ClockDomain : byte { WallClock = 0, WorldClock = 1 }
        public enum Operation : byte { Upsert = 0, Delete = 1 }

        public struct Entry { public Operation Operation; public VegetationDelta Delta; }

        // Wall-clock payloads keep the original header. World-clock payloads append one
        // explicit clock domain byte, so the original format remains readable.
        private const byte LegacyFormatVersion = 1;
        private const byte FormatVersion = 2;
        /// <summary>
        /// Converts hours to whole milliseconds, truncating, so 1.5 hours gives 5400000. The upper
        /// bound is about long.MaxValue / 3600000, which keeps the checked cast from overflowing.
        /// NaN and negative values fail the first test.
        /// </summary>
        public static long WorldMilliseconds(double hours)
        {
            if (!(hours >= 0) || double.IsInfinity(hours) || hours >= 2.5620477880152153e12) throw new ArgumentOutOfRangeException(nameof(hours));
            return checked((long)(hours * 3600000));
        }
        public static byte[] Encode(long serverNow, bool replaceAll, IReadOnlyList<Entry> entries, ClockDomain clockDomain = ClockDomain.WallClock)
        {
            // The enum is a byte, so any out-of-range value could be cast in; the check rejects
            // those before anything is written.
            if (clockDomain != ClockDomain.WallClock && clockDomain != ClockDomain.WorldClock)
                throw new ArgumentOutOfRangeException(nameof(clockDomain));
            using var stream = new MemoryStream(32 + entries.Count * 96);
            using var writer = new BinaryWriter(stream);
            // Wall-clock batches use version 1 with no domain byte; only version 2 carries the
            // extra byte read back in Decode.
            writer.Write(clockDomain == ClockDomain.WallClock ? LegacyFormatVersion : FormatVersion);
            if (clockDomain != ClockDomain.WallClock) writer.Write((byte)clockDomain);
            writer.Write(replaceAll);
            writer.Write(serverNow);
            writer.Write(entries.Count);
            foreach (Entry entry in entries)
            {
                VegetationDelta delta = entry.Delta;
                writer.Write((byte)entry.Operation);
                // Entry field order must match Decode exactly. Decode reads the chunk key as byte,
                // byte, UInt64, species as Int16 and scale as Single, so 87 bytes per entry.
                writer.Write(delta.Id.ToByteArray());
                writer.Write(delta.Cell.Face); writer.Write(delta.Cell.Depth); writer.Write(delta.Cell.Path);
                writer.Write((byte)delta.Layer); writer.Write(delta.Index); writer.Write((byte)delta.State);
                writer.Write(delta.Species); writer.Write(delta.Position.X); writer.Write(delta.Position.Y);
                writer.Write(delta.Position.Z); writer.Write(delta.Scale);
                writer.Write(delta.PlantedAt); writer.Write(delta.MatureAt); writer.Write(delta.RespawnAt);
            }
            writer.Flush();
            return stream.ToArray();
        }

        public static void Decode(byte[] data, out long serverNow, out bool replaceAll, List<Entry> entries)
        {
            Decode(data, out serverNow, out replaceAll, entries, out _);
        }

        public static void Decode(byte[] data, out long serverNow, out bool replaceAll, List<Entry> entries, out ClockDomain clockDomain)
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            byte version = reader.ReadByte();
            // An unknown version is rejected before any field is read. Data cut short fails inside
            // BinaryReader with EndOfStreamException.
            if (version != LegacyFormatVersion && version != FormatVersion) throw new InvalidDataException("unknown vegetation delta format");
            clockDomain = version == LegacyFormatVersion ? ClockDomain.WallClock : (ClockDomain)reader.ReadByte();
            if (clockDomain != ClockDomain.WallClock && clockDomain != ClockDomain.WorldClock) throw new InvalidDataException("unknown vegetation clock domain");
            replaceAll = reader.ReadBoolean(); serverNow = reader.ReadInt64();
            int count = reader.ReadInt32();
            // Caps the declared count, so a corrupt header cannot start an unbounded loop. Entries
            // are appended to the caller's list, which is not cleared first.
            if (count < 0 || count > 1_000_000) throw new InvalidDataException("invalid vegetation delta count");
            for (int i = 0; i < count; i++)
            {
                // The operation byte is not checked. Apply treats every value other than Upsert as
                // a removal.
                Operation operation = (Operation)reader.ReadByte();
                var delta = new VegetationDelta { Id = new Guid(reader.ReadBytes(16)), Cell = new ChunkKey(reader.ReadByte(), reader.ReadByte(), reader.ReadUInt64()) };
                delta.Layer = (VegetationLayer)reader.ReadByte(); delta.Index = reader.ReadInt32(); delta.State = (VegetationDeltaState)reader.ReadByte();
                delta.Species = reader.ReadInt16(); delta.Position = new Vec3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()); delta.Scale = reader.ReadSingle();
                delta.PlantedAt = reader.ReadInt64(); delta.MatureAt = reader.ReadInt64(); delta.RespawnAt = reader.ReadInt64();
                entries.Add(new Entry { Operation = operation, Delta = delta });
            }
        }

        public static void Apply(VegetationDeltaSet set, bool replaceAll, List<Entry> entries)
        {
            // In replace-all mode, Delete entries are dropped, because the upserted deltas alone
            // define the new contents.
            if (replaceAll)
            {
                var deltas = new List<VegetationDelta>(entries.Count);
                foreach (Entry entry in entries) if (entry.Operation == Operation.Upsert) deltas.Add(entry.Delta);
                set.ReplaceAll(deltas);
                return;
            }
            // Incremental entries are applied in order, so a later entry for the same cell, layer
            // and index overrides an earlier one.
            foreach (Entry entry in entries)
            {
                if (entry.Operation == Operation.Upsert) set.Apply(entry.Delta);
                else set.Remove(entry.Delta.Cell, entry.Delta.Layer, entry.Delta.Index);
            }
        }
    }
}
