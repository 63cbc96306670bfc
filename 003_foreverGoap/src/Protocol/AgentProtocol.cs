/*
 * Turns agent messages into length-prefixed binary frames and back. Each message class writes its
 * own fields with BinaryWriter, and a matching static Read consumes them in exactly the same
 * order. Encode prepends a four-byte little-endian length and a type byte. Read(Stream) pulls one
 * whole frame off a stream, and Decode dispatches on the type byte and rejects any bytes left
 * unread. AgentProtocol's helpers encode Guids, vectors, string lists and string-to-int maps
 * behind int32 counts, and ReadCount bounds every count it reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace forever.Goap.Protocol
{
    /// <summary>
    /// One building or site inside a settlement snapshot, serialized by WriteBuildings: Delivered
    /// goes as an int32 count followed by int32 values, and Modifiers goes through WriteStrings.
    /// </summary>
    public sealed class BuildingFact
    {
        public Guid Id;
        /// <summary>
        /// String fields start as empty because BinaryWriter.Write(string) throws on null, and most
        /// strings here are written without a null guard.
        /// </summary>
        public string WorksiteId = "";
        public bool Completed;
        public float Progress;
        public Guid OwnerId;
        public Vec3 Position;
        public List<int> Delivered = new();
        public List<string> Modifiers = new();
    }
    /// <summary>
    /// Per-resident row nested in SettlementFact. Every field except CanWork goes on the wire, in
    /// the order used by FactsMessage.Write.
    /// </summary>
    public sealed class ResidentSummary
    {
        public Guid Id;
        public string JobId = "";
        public Gender Gender;
        public Guid PartnerId;
        public Guid HomeId;
        public bool Sleeping;
        public float Hunger, AgeDays;
        public bool IsChild, IsAdolescent;
        /// <summary>
        /// Derived, never sent: false only for a child who is not adolescent, so it is rebuilt on
        /// the reading side from the two flags.
        /// </summary>
        public bool CanWork => !IsChild || IsAdolescent;
        public Vec3 Position;
        public float Energy = 1f, Social;
        public int CarryAmount;
        public bool Busy, Conversing;
        public string Task = "";
        public Guid SiteId;
    }
    /// <summary>
    /// Settlement snapshot. The wire order differs from this declaration order: Stock and Orders
    /// follow BootstrapSpawned, and ArchetypeId, Culture, Treasury, Hostile and Allies come after
    /// PlayerSites. Follow FactsMessage.Write and Read, not this layout, when adding fields.
    /// </summary>
    public sealed class SettlementFact
    {
        public Guid Id;
        public string Name = "";
        public string StrategyId = "";
        public string CityWorksiteId = "";
        public Vec3 Center;
        public double LocalHour;
        public double FoundedHours, LastGrowthHours;
        public int BootstrapSpawned;
        public string ArchetypeId = "";
        public string Culture = "";
        public Guid AffiliatedSettlementId;
        public int Treasury;
        /// <summary>
        /// FactsMessage.Read replaces these with the dictionaries built by ReadCounts, so a custom
        /// comparer set here does not survive a round trip.
        /// </summary>
        public Dictionary<string, int> Stock = new();
        public Dictionary<string, int> Orders = new();
        public List<BuildingFact> Buildings = new();
        public List<ResidentSummary> Residents = new();
        public List<BuildingFact> PlayerSites = new();
        /// <summary>
        /// Replaced wholesale by ReadGuids on read, each list sent as a count followed by 16-byte
        /// Guids.
        /// </summary>
        public List<Guid> Hostile = new(), Allies = new();
    }
    public sealed class MarketFact
    {
        public Guid SettlementId, BuildingId;
        public Vec3 Position;
        public bool Open;
        public int Treasury;
        public Dictionary<string, int> BuyPrices = new (), SellPrices = new ();
        /// <summary>
        /// Not serialized. It prefers the settlement id and falls back to the building id, so a
        /// market whose SettlementId is Guid.Empty is keyed by BuildingId.
        /// </summary>
        public Guid MarketId => SettlementId != Guid.Empty ? SettlementId : BuildingId;
    }
    /// <summary>
    /// Actor snapshot. StateVersion is declared second but written after LastReason, and Gender and
    /// LastStatus travel as single bytes.
    /// </summary>
    public sealed class ActorFact
    {
        public Guid Id;
        public long StateVersion;
        public Guid SettlementId;
        public string Name = "";
        public Gender Gender;
        public string JobId = "";
        public Vec3 Position;
        public float Hunger, Energy, Social;
        public string CarryKey = "";
        public int CarryAmount;
        public string Activity = "";
        public Guid HomeId, PartnerId;
        public Guid ActiveCommand, LastCommand;
        public CommandStatus LastStatus;
        public string LastReason = "";
        public float AgeDays;
        public bool IsChild, IsAdolescent;
        public bool CanWork => !IsChild || IsAdolescent;
        public double LocalHour;
        public int Coins;
        public bool Traveling, TravelLeader;
    }
    /// <summary>
    /// Full snapshot message. The frame carries no field tags, so Write and Read must stay in
    /// lockstep. A mismatch shows up only as misread values, an exception, or the trailing-bytes
    /// check in Decode.
    /// </summary>
    public sealed class FactsMessage : AgentMessage
    {
        public override MessageType Type => MessageType.Facts;
        public string UnitKey = "", Role = "";
        public long Epoch, Sequence;
        public double ElapsedHours, TimeScale = 1;
        public int MaxSettlements, MaxPioneerSettlements, PopulationCap;
        public int ResidentsPerExtraWorker;
        public int HouseCapacity = 2;
        public List<SettlementFact> Settlements = new();
        public List<ActorFact> Actors = new();
        public List<MarketFact> Markets = new();
        /// <summary>
        /// Header scalars come first, then three count-prefixed sections in the fixed order
        /// settlements, actors, markets.
        /// </summary>
        internal override void Write(BinaryWriter w)
        {
            w.Write(UnitKey); w.Write(Role); w.Write(Epoch); w.Write(Sequence);
            w.Write(ElapsedHours); w.Write(TimeScale); w.Write(MaxSettlements);
            w.Write(MaxPioneerSettlements);
            w.Write(PopulationCap); w.Write(ResidentsPerExtraWorker);
            w.Write(HouseCapacity);
            w.Write(Settlements.Count);
            foreach (var s in Settlements)
            {
                AgentProtocol.WriteGuid(w, s.Id); w.Write(s.Name); w.Write(s.StrategyId);
                w.Write(s.CityWorksiteId);
                AgentProtocol.WriteVec(w, s.Center); w.Write(s.LocalHour);
                w.Write(s.FoundedHours); w.Write(s.LastGrowthHours); w.Write(s.BootstrapSpawned);
                AgentProtocol.WriteCounts(w, s.Stock);
                AgentProtocol.WriteCounts(w, s.Orders);
                WriteBuildings(w, s.Buildings);
                w.Write(s.Residents.Count);
                foreach (var r in s.Residents)
                {
                    AgentProtocol.WriteGuid(w, r.Id); w.Write(r.JobId);
                    // The enum is stored as one byte, so the cast in Read restores it only when
                    // its underlying value lies in 0 to 255.
                    w.Write((byte)r.Gender);
                    AgentProtocol.WriteGuid(w, r.PartnerId); AgentProtocol.WriteGuid(w, r.HomeId);
                    w.Write(r.Sleeping);
                    w.Write(r.Hunger); w.Write(r.AgeDays); w.Write(r.IsChild); w.Write(r.IsAdolescent);
                    AgentProtocol.WriteVec(w, r.Position); w.Write(r.Energy);
                    w.Write(r.Social); w.Write(r.CarryAmount); w.Write(r.Busy);
                    w.Write(r.Conversing); w.Write(r.Task); AgentProtocol.WriteGuid(w, r.SiteId);
                }
                // Player sites reuse the exact building layout, so any change to WriteBuildings
                // affects both lists.
                WriteBuildings(w, s.PlayerSites);
                w.Write(s.ArchetypeId); w.Write(s.Culture);
                AgentProtocol.WriteGuid(w, s.AffiliatedSettlementId);
                w.Write(s.Treasury);
                AgentProtocol.WriteGuids(w, s.Hostile);
                AgentProtocol.WriteGuids(w, s.Allies);
            }
            w.Write(Actors.Count);
            foreach (var a in Actors)
            {
                AgentProtocol.WriteGuid(w, a.Id); AgentProtocol.WriteGuid(w, a.SettlementId);
                w.Write(a.Name); w.Write((byte)a.Gender); w.Write(a.JobId);
                AgentProtocol.WriteVec(w, a.Position); w.Write(a.Hunger); w.Write(a.Energy); w.Write(a.Social);
                w.Write(a.CarryKey); w.Write(a.CarryAmount); w.Write(a.Activity);
                AgentProtocol.WriteGuid(w, a.ActiveCommand); AgentProtocol.WriteGuid(w, a.LastCommand);
                w.Write((byte)a.LastStatus); w.Write(a.LastReason);
                w.Write(a.StateVersion);
                AgentProtocol.WriteGuid(w, a.HomeId); AgentProtocol.WriteGuid(w, a.PartnerId);
                w.Write(a.AgeDays); w.Write(a.IsChild); w.Write(a.IsAdolescent); w.Write(a.LocalHour); w.Write(a.Coins);
                w.Write(a.Traveling); w.Write(a.TravelLeader);
            }
            w.Write(Markets.Count);
            foreach (var m in Markets)
            {
                AgentProtocol.WriteGuid(w, m.SettlementId); AgentProtocol.WriteGuid(w, m.BuildingId);
                AgentProtocol.WriteVec(w, m.Position); w.Write(m.Open); w.Write(m.Treasury);
                AgentProtocol.WriteCounts(w, m.BuyPrices); AgentProtocol.WriteCounts(w, m.SellPrices);
            }
        }
        /// <summary>
        /// Writes the building count, then each building's scalars, its Delivered ints and its
        /// Modifiers strings, mirroring ReadBuildings field for field.
        /// </summary>
        static void WriteBuildings(BinaryWriter w, List<BuildingFact> buildings)
        {
            w.Write(buildings.Count);
            foreach (var b in buildings)
            {
                AgentProtocol.WriteGuid(w, b.Id); w.Write(b.WorksiteId);
                w.Write(b.Completed); w.Write(b.Progress); AgentProtocol.WriteGuid(w, b.OwnerId);
                AgentProtocol.WriteVec(w, b.Position);
                w.Write(b.Delivered.Count);
                foreach (var d in b.Delivered) w.Write(d);
                AgentProtocol.WriteStrings(w, b.Modifiers);
            }
        }
        /// <summary>
        /// Appends into the caller's list instead of returning a new one, so the lists created by
        /// the SettlementFact initializer receive the items.
        /// </summary>
        static void ReadBuildings(BinaryReader r, List<BuildingFact> target)
        {
            int n = AgentProtocol.ReadCount(r);
            for (int i = 0; i < n; i++)
            {
                var b = new BuildingFact { Id = AgentProtocol.ReadGuid(r), WorksiteId = r.ReadString(),
                    Completed = r.ReadBoolean(), Progress = r.ReadSingle(), OwnerId = AgentProtocol.ReadGuid(r),
                    Position = AgentProtocol.ReadVec(r) };
                // Goes through ReadCount, so a corrupt count above 1,000,000 or below zero throws
                // before the loop runs.
                int d = AgentProtocol.ReadCount(r);
                for (int j = 0; j < d; j++) b.Delivered.Add(r.ReadInt32());
                b.Modifiers = AgentProtocol.ReadStrings(r);
                target.Add(b);
            }
        }
        /// <summary>
        /// Rebuilds the snapshot in the same order as Write. Every count is validated by ReadCount,
        /// and any short read throws EndOfStreamException from BinaryReader.
        /// </summary>
        internal static FactsMessage Read(BinaryReader r)
        {
            var m = new FactsMessage(); m.UnitKey = r.ReadString(); m.Role = r.ReadString();
            m.Epoch = r.ReadInt64(); m.Sequence = r.ReadInt64(); m.ElapsedHours = r.ReadDouble();
            m.TimeScale = r.ReadDouble(); m.MaxSettlements = r.ReadInt32(); m.MaxPioneerSettlements = r.ReadInt32();
            m.PopulationCap = r.ReadInt32(); m.ResidentsPerExtraWorker = r.ReadInt32();
            m.HouseCapacity = r.ReadInt32();
            int sc = AgentProtocol.ReadCount(r);
            for (int i = 0; i < sc; i++)
            {
                // Object-initializer assignments run in textual order, so the reads inside them
                // happen in the order written and must keep matching Write.
                var s = new SettlementFact { Id = AgentProtocol.ReadGuid(r), Name = r.ReadString(), StrategyId = r.ReadString() };
                s.CityWorksiteId = r.ReadString(); s.Center = AgentProtocol.ReadVec(r);
                s.LocalHour = r.ReadDouble(); s.FoundedHours = r.ReadDouble(); s.LastGrowthHours = r.ReadDouble();
                s.BootstrapSpawned = r.ReadInt32(); s.Stock = AgentProtocol.ReadCounts(r); s.Orders = AgentProtocol.ReadCounts(r);
                ReadBuildings(r, s.Buildings);
                int rc = AgentProtocol.ReadCount(r);
                // Each resident is read in a single initializer whose member order mirrors the
                // resident block in Write, including SiteId last.
                for (int j = 0; j < rc; j++) s.Residents.Add(new ResidentSummary { Id = AgentProtocol.ReadGuid(r), JobId = r.ReadString(),
                    Gender = (Gender)r.ReadByte(), PartnerId = AgentProtocol.ReadGuid(r), HomeId = AgentProtocol.ReadGuid(r), Sleeping = r.ReadBoolean(),
                    Hunger = r.ReadSingle(), AgeDays = r.ReadSingle(), IsChild = r.ReadBoolean(), IsAdolescent = r.ReadBoolean(),
                    Position = AgentProtocol.ReadVec(r), Energy = r.ReadSingle(), Social = r.ReadSingle(), CarryAmount = r.ReadInt32(),
                    Busy = r.ReadBoolean(), Conversing = r.ReadBoolean(), Task = r.ReadString(), SiteId = AgentProtocol.ReadGuid(r) });
                ReadBuildings(r, s.PlayerSites);
                s.ArchetypeId = r.ReadString(); s.Culture = r.ReadString();
                s.AffiliatedSettlementId = AgentProtocol.ReadGuid(r);
                s.Treasury = r.ReadInt32();
                s.Hostile = AgentProtocol.ReadGuids(r); s.Allies = AgentProtocol.ReadGuids(r);
                m.Settlements.Add(s);
            }
            int ac = AgentProtocol.ReadCount(r);
            // StateVersion sits between LastReason and HomeId here, matching its position in Write
            // rather than its declaration.
            for (int i = 0; i < ac; i++) m.Actors.Add(new ActorFact { Id = AgentProtocol.ReadGuid(r), SettlementId = AgentProtocol.ReadGuid(r),
                Name = r.ReadString(), Gender = (Gender)r.ReadByte(), JobId = r.ReadString(), Position = AgentProtocol.ReadVec(r),
                Hunger = r.ReadSingle(), Energy = r.ReadSingle(), Social = r.ReadSingle(), CarryKey = r.ReadString(),
                CarryAmount = r.ReadInt32(), Activity = r.ReadString(), ActiveCommand = AgentProtocol.ReadGuid(r),
                LastCommand = AgentProtocol.ReadGuid(r), LastStatus = (CommandStatus)r.ReadByte(), LastReason = r.ReadString(),
                StateVersion = r.ReadInt64(),
                HomeId = AgentProtocol.ReadGuid(r), PartnerId = AgentProtocol.ReadGuid(r), AgeDays = r.ReadSingle(),
                IsChild = r.ReadBoolean(), IsAdolescent = r.ReadBoolean(), LocalHour = r.ReadDouble(),
                Coins = r.ReadInt32(),
                Traveling = r.ReadBoolean(), TravelLeader = r.ReadBoolean() });
            int mc = AgentProtocol.ReadCount(r);
            for (int i = 0; i < mc; i++) m.Markets.Add(new MarketFact { SettlementId = AgentProtocol.ReadGuid(r),
                BuildingId = AgentProtocol.ReadGuid(r), Position = AgentProtocol.ReadVec(r), Open = r.ReadBoolean(),
                Treasury = r.ReadInt32(),
                BuyPrices = AgentProtocol.ReadCounts(r), SellPrices = AgentProtocol.ReadCounts(r) });
            return m;
        }
    }
    /// <summary>
    /// Command sent for one actor. Amount is written before Goal, so the wire order differs from
    /// declaration order.
    /// </summary>
    public sealed class IntentMessage : AgentMessage
    {
        public override MessageType Type => MessageType.Intent;
        public Guid CommandId;
        public string UnitKey = "";
        public long Epoch;
        public Guid ActorId;
        public long ExpectedActorStateVersion = -1;
        public string Kind = "", Target = "", Goal = "";
        public int Amount;
        internal override void Write(BinaryWriter w)
        {
            AgentProtocol.WriteGuid(w, CommandId); w.Write(UnitKey); w.Write(Epoch); AgentProtocol.WriteGuid(w, ActorId);
            w.Write(ExpectedActorStateVersion);
            w.Write(Kind); w.Write(Target); w.Write(Amount); w.Write(Goal);
        }
        internal static IntentMessage Read(BinaryReader r) => new ()
        {
            CommandId = AgentProtocol.ReadGuid(r), UnitKey = r.ReadString(), Epoch = r.ReadInt64(), ActorId = AgentProtocol.ReadGuid(r),
            ExpectedActorStateVersion = r.ReadInt64(), Kind = r.ReadString(), Target = r.ReadString(), Amount = r.ReadInt32(), Goal = r.ReadString()
        };
        /// <summary>
        /// Log form. With Kind "Move", Target "site" and Amount 0 it gives "Move(site)
        /// actor=&lt;first 8 hex digits&gt; unit=&lt;UnitKey&gt;@&lt;Epoch&gt;", and the ",Amount"
        /// part appears only when Amount is nonzero. The "N" format has no hyphens, so [..8] takes
        /// eight hex digits.
        /// </summary>
        public override string ToString() => $"{Kind}({Target}{(Amount != 0 ? "," + Amount : "")}) actor={ActorId.ToString("N")[..8]} unit={UnitKey}@{Epoch}";
    }
    /// <summary>
    /// Outcome report for a command, with Status carried as a single byte.
    /// </summary>
    public sealed class ResultMessage : AgentMessage
    {
        public override MessageType Type => MessageType.Result;
        public Guid CommandId, ActorId;
        public string UnitKey = "";
        public CommandStatus Status;
        public string Reason = "";
        internal override void Write(BinaryWriter w)
        {
            AgentProtocol.WriteGuid(w, CommandId); AgentProtocol.WriteGuid(w, ActorId); w.Write(UnitKey);
            w.Write((byte)Status); w.Write(Reason);
        }
        internal static ResultMessage Read(BinaryReader r) => new () { CommandId = AgentProtocol.ReadGuid(r), ActorId = AgentProtocol.ReadGuid(r), UnitKey = r.ReadString(), Status = (CommandStatus)r.ReadByte(), Reason = r.ReadString() };
    }
    /// <summary>
    /// Named numeric values for one service, sent as a count followed by key/double pairs.
    /// </summary>
    public sealed class MetricsMessage : AgentMessage
    {
        public override MessageType Type => MessageType.Metrics;
        public string ServiceId = "";
        public Dictionary<string, double> Values = new ();
        internal override void Write(BinaryWriter w)
        {
            w.Write(ServiceId); w.Write(Values.Count);
            foreach (var kv in Values) { w.Write(kv.Key); w.Write(kv.Value); }
        }
        internal static MetricsMessage Read(BinaryReader r)
        {
            var m = new MetricsMessage { ServiceId = r.ReadString() };
            // Assignment through the indexer means a repeated key keeps its last value instead of
            // throwing. Write never produces repeats because it enumerates a dictionary.
            for (int i = 0, n = AgentProtocol.ReadCount(r); i < n; i++) m.Values[r.ReadString()] = r.ReadDouble();
            return m;
        }
    }
    /// <summary>
    /// The smallest message: the frame is 4 prefix bytes, 1 type byte and 8 bytes of SentAtMs, 13
    /// bytes in all, with a prefix value of 9.
    /// </summary>
    public sealed class HeartbeatMessage : AgentMessage
    {
        public override MessageType Type => MessageType.Heartbeat;
        public long SentAtMs;
        internal override void Write(BinaryWriter w) => w.Write(SentAtMs);
        internal static HeartbeatMessage Read(BinaryReader r) => new () { SentAtMs = r.ReadInt64() };
    }

    public static class AgentProtocol
    {
        /// <summary>
        /// MaxFrameBytes is 16,777,216, and it limits the type byte plus the payload, not the four
        /// prefix bytes.
        /// </summary>
        public const int Version = 13, DefaultPort = 7790, MaxFrameBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Upper bound on any collection count read from the wire.
        /// </summary>
        const int MaxCount = 1_000_000;

        /// <summary>
        /// Serializes the whole message into memory first, then checks its size and fills in the
        /// length prefix.
        /// </summary>
        public static byte[] Encode(AgentMessage message)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                // The leading zero int reserves four bytes for the length, and the inner block
                // disposes the writer so everything is flushed before ToArray. leaveOpen keeps the
                // MemoryStream usable afterwards.
                w.Write(0); w.Write((byte)message.Type); message.Write(w);
            }
            // body counts everything after the prefix, including the type byte, which is the same
            // quantity Read checks against MaxFrameBytes.
            var frame = ms.ToArray(); int body = frame.Length - 4;
            if (body > MaxFrameBytes) throw new InvalidDataException($"Agent message {message.Type} exceeds {MaxFrameBytes} bytes.");
            // Patches the prefix little-endian, low byte first, so a body of 300 bytes becomes 2C
            // 01 00 00, which is what Read reassembles.
            frame[0] = (byte)body; frame[1] = (byte)(body >> 8); frame[2] = (byte)(body >> 16); frame[3] = (byte)(body >> 24);
            return frame;
        }

        /// <summary>
        /// Reads the type byte, hands the rest of the slice to that message type's Read, and fails
        /// on an unknown type.
        /// </summary>
        public static AgentMessage Decode(byte[] body, int offset, int count)
        {
            using var ms = new MemoryStream(body, offset, count, false);
            using var r = new BinaryReader(ms, Encoding.UTF8);
            var type = (MessageType)r.ReadByte();
            AgentMessage message = type switch
            {
                MessageType.Hello => HelloMessage.Read(r), MessageType.Welcome => WelcomeMessage.Read(r),
                MessageType.Assign => AssignMessage.Read(r),
                MessageType.Facts => FactsMessage.Read(r), MessageType.Intent => IntentMessage.Read(r),
                MessageType.Result => ResultMessage.Read(r), MessageType.Metrics => MetricsMessage.Read(r),
                MessageType.Heartbeat => HeartbeatMessage.Read(r),
                _ => throw new InvalidDataException($"Unknown agent message type {(byte)type}.")
            };
            // Requires the reader to have consumed exactly the frame, which catches Write/Read
            // order drift that still happens to parse.
            if (ms.Position != ms.Length) throw new InvalidDataException($"Trailing bytes after {type}.");
            return message;
        }

        /// <summary>
        /// Returns null only when the stream ends cleanly before a frame starts. An end part way
        /// through the prefix or body throws instead.
        /// </summary>
        public static AgentMessage Read(Stream stream)
        {
            byte[] prefix = new byte[4];
            if (!ReadExactly(stream, prefix, 4, true)) return null;
            // Reassembles the little-endian prefix. A set top bit makes n negative, and the range
            // check below rejects it together with zero and oversize frames.
            int n = prefix[0] | prefix[1] << 8 | prefix[2] << 16 | prefix[3] << 24;
            if (n < 1 || n > MaxFrameBytes) throw new InvalidDataException($"Invalid agent frame length {n}.");
            var body = new byte[n];
            if (!ReadExactly(stream, body, n, false)) throw new EndOfStreamException("Agent frame truncated.");
            return Decode(body, 0, n);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. The clean-end flag only
        /// matters when nothing at all has been read for this buffer.
        /// </summary>
        static bool ReadExactly(Stream stream, byte[] buffer, int count, bool allowCleanEnd)
        {
            for (int done = 0; done < count;)
            {
                int read = stream.Read(buffer, done, count - done);
                if (read <= 0)
                {
                    if (done == 0 && allowCleanEnd) return false;
                    throw new EndOfStreamException("Agent stream ended inside a frame.");
                }
                done += read;
            }
            return true;
        }
        /// <summary>
        /// Guid.ToByteArray always yields 16 bytes, and ReadGuid passes the same 16 bytes to new
        /// Guid to restore the value.
        /// </summary>
        internal static void WriteGuid(BinaryWriter w, Guid id) => w.Write(id.ToByteArray());
        internal static void WriteGuids(BinaryWriter w, List<Guid> ids)
        { w.Write(ids.Count); foreach (var id in ids) WriteGuid(w, id); }
        internal static List<Guid> ReadGuids(BinaryReader r)
        {
            int n = ReadCount(r); var ids = new List<Guid>(n);
            for (int i = 0; i < n; i++) ids.Add(ReadGuid(r));
            return ids;
        }
        /// <summary>
        /// BinaryReader.ReadBytes returns a shorter array at end of stream instead of throwing, so
        /// the length is checked explicitly.
        /// </summary>
        internal static Guid ReadGuid(BinaryReader r) { var b = r.ReadBytes(16); if (b.Length != 16) throw new EndOfStreamException("Guid truncated."); return new Guid(b); }
        /// <summary>
        /// Three components written X, Y, Z and read back as three doubles, 24 bytes per vector.
        /// </summary>
        internal static void WriteVec(BinaryWriter w, Vec3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
        internal static Vec3 ReadVec(BinaryReader r) => new (r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        /// <summary>
        /// Rejects negative counts and counts above MaxCount, so a corrupt length cannot drive a
        /// huge loop or allocation.
        /// </summary>
        internal static int ReadCount(BinaryReader r) { int n = r.ReadInt32(); if (n < 0 || n > MaxCount) throw new InvalidDataException($"Invalid element count {n}."); return n; }
        internal static void WriteStrings(BinaryWriter w, List<string> values)
        {
            // Null entries are written as empty strings, so they come back as "" rather than null.
            w.Write(values.Count); foreach (var value in values) w.Write(value ?? "");
        }
        internal static List<string> ReadStrings(BinaryReader r)
        {
            // Initial capacity is capped at 1024 so a large declared count does not preallocate
            // before the data is actually read.
            int n = ReadCount(r); var values = new List<string>(Math.Min(n, 1024));
            for (int i = 0; i < n; i++) values.Add(r.ReadString()); return values;
        }
        internal static void WriteCounts(BinaryWriter w, Dictionary<string, int> values)
        { w.Write(values.Count); foreach (var kv in values) { w.Write(kv.Key); w.Write(kv.Value); } }
        internal static Dictionary<string, int> ReadCounts(BinaryReader r)
        {
            int n = ReadCount(r); var values = new Dictionary<string, int>(Math.Min(n, 1024));
            // Later duplicate keys overwrite earlier ones, and the result uses the default
            // case-sensitive comparer.
            for (int i = 0; i < n; i++) values[r.ReadString()] = r.ReadInt32(); return values;
        }
    }
}
