/*
 * Converts a settlement view of settlements, buildings and blueprint options to and from bytes,
 * together with optional building orientation, ownership and module catalog data. The base body is
 * version 4; if any building has a nonzero pitch or roll, the version becomes 5 and an orientation
 * block follows the blueprints. After that come optional sections, each led by a tag byte, in the
 * order 1 (building rights mappings), 2 (module catalog references) and 3 (catalog metadata).
 * Deserialize takes a tag only while bytes remain, so an absent section is skipped. Both
 * directions check angles, catalog ids and hashes, and building ids, and throw
 * InvalidDataException on any mismatch.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace forever.Goap.Protocol;

public sealed class SettlementViewPacket
{
    public List<SettlementView> Settlements = new();
    public List<BuildingView> Buildings = new();
    public List<BlueprintOption> Blueprints = new();
    public string ModuleCatalogId = "", ModuleCatalogHash = "";
    public List<ModuleCatalogView> ModuleCatalogs = new();
    /// <summary>
    /// Controls whether Serialize writes section 1; on read it is set only from that section.
    /// </summary>
    public bool BuildingRightsActive;

    public byte[] Serialize()
    {
        // Every building's pitch and roll are checked before anything is written, so one NaN or
        // out-of-range angle aborts the whole packet.
        var angledBuildings = new List<BuildingView>();
        foreach (var building in Buildings)
        {
            if (!ValidAngle(building.Pitch) || !ValidAngle(building.Roll))
                throw new InvalidDataException("Invalid building orientation.");
            if (building.Pitch != 0 || building.Roll != 0)
                angledBuildings.Add(building);
        }
        // Called only for its checks: orientation rows are keyed by building Id, so an empty or
        // repeated Id must fail here rather than on read.
        if (angledBuildings.Count > 0)
            IndexBuildings(Buildings);
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            // With no angled building the output stays version 4 and omits the orientation block;
            // otherwise it is version 5.
            w.Write((byte)(angledBuildings.Count == 0 ? 4 : 5));
            w.Write(Settlements.Count);
            foreach (var s in Settlements)
            {
                AgentProtocol.WriteGuid(w, s.Id);
                w.Write(s.Name);
                w.Write(s.StrategyId);
                AgentProtocol.WriteVec(w, s.Center);
                w.Write(s.ColorRgba);
                w.Write(s.Residents);
                w.Write(s.TerritoryRadius);
                w.Write(s.TerritoryStrength);
            }
            w.Write(Buildings.Count);
            foreach (var b in Buildings)
            {
                AgentProtocol.WriteGuid(w, b.Id);
                AgentProtocol.WriteGuid(w, b.SettlementId);
                w.Write(b.WorksiteId);
                AgentProtocol.WriteVec(w, b.Position);
                AgentProtocol.WriteVec(w, b.Up);
                w.Write(b.Yaw);
                AgentProtocol.WriteVec(w, b.Size);
                w.Write(b.ColorRgba);
                w.Write(b.Progress);
                w.Write(b.Completed);
                w.Write(b.OwnerPlayer);
            }
            w.Write(Blueprints.Count);
            foreach (var blueprint in Blueprints)
            {
                w.Write(blueprint.WorksiteId);
                AgentProtocol.WriteVec(w, blueprint.Size);
                w.Write(blueprint.Costs);
                w.Write(blueprint.Tools);
                w.Write(blueprint.Recipes);
            }
            // Only buildings with a nonzero angle get a row, which matches the read side rejecting
            // a row whose pitch and roll are both zero.
            if (angledBuildings.Count > 0)
            {
                w.Write(angledBuildings.Count);
                foreach (var building in angledBuildings)
                {
                    AgentProtocol.WriteGuid(w, building.Id);
                    w.Write(building.Pitch);
                    w.Write(building.Roll);
                }
            }
            // Section 1 is tag 1, then a rights byte that is always 1 here (true is written as one
            // byte), then site, building and owner ids for every building with both a BuildingId
            // and an OwnerId.
            if (BuildingRightsActive)
            {
                w.Write((byte)1);
                w.Write(true);
                var ownedBuildings = Buildings
                    .Where(b => b.BuildingId != Guid.Empty && b.OwnerId != Guid.Empty)
                    .ToList();
                w.Write(ownedBuildings.Count);
                foreach (var building in ownedBuildings)
                {
                    AgentProtocol.WriteGuid(w, building.Id);
                    AgentProtocol.WriteGuid(w, building.BuildingId);
                    AgentProtocol.WriteGuid(w, building.OwnerId);
                }
            }
            var moduleBuildings = Buildings
                .Where(b => !string.IsNullOrEmpty(b.CatalogId) || !string.IsNullOrEmpty(b.CatalogHash)).ToList();
            // Section 2 is written when a packet-level catalog id or hash is set, or when any
            // building names a catalog.
            if (!string.IsNullOrEmpty(ModuleCatalogId) || !string.IsNullOrEmpty(ModuleCatalogHash) || moduleBuildings.Count > 0)
            {
                // Both values empty is allowed and is written as two empty strings; otherwise the
                // pair must pass ValidCatalog.
                if ((!string.IsNullOrEmpty(ModuleCatalogId) || !string.IsNullOrEmpty(ModuleCatalogHash)) &&
                    !ValidCatalog(ModuleCatalogId, ModuleCatalogHash))
                    throw new InvalidDataException("Invalid module catalog.");
                if (moduleBuildings.Count > 0)
                    IndexBuildings(Buildings);
                w.Write((byte)2);
                // The null fallbacks matter because BinaryWriter.Write(string) throws on null.
                w.Write(ModuleCatalogId ?? "");
                w.Write(ModuleCatalogHash ?? "");
                w.Write(moduleBuildings.Count);
                foreach (var building in moduleBuildings)
                {
                    // A building with only a hash, or with a malformed id, throws here and aborts
                    // the packet.
                    if (!ValidCatalog(building.CatalogId, building.CatalogHash))
                        throw new InvalidDataException("Invalid site module catalog.");
                    AgentProtocol.WriteGuid(w, building.Id);
                    w.Write(building.CatalogId);
                    w.Write(building.CatalogHash);
                }
            }
            if (ModuleCatalogs.Count > 0)
            {
                // Each key is an id and hash joined by '|', one per building plus the packet-level
                // pair, so metadata is accepted only for a catalog that something in this packet
                // names.
                var named = new HashSet<string>(
                    Buildings.Select(b => b.CatalogId + "|" + b.CatalogHash),
                    StringComparer.Ordinal)
                {
                    ModuleCatalogId + "|" + ModuleCatalogHash
                };
                if (ModuleCatalogs.Any(c => !named.Contains(c.Id + "|" + c.Hash)))
                    throw new InvalidDataException("Unbound module catalog metadata.");
                w.Write((byte)3);
                ModuleCatalogView.WriteAll(w, ModuleCatalogs);
            }
        }
        return ms.ToArray();
    }

    public static SettlementViewPacket Deserialize(byte[] data)
    {
        using var ms = new MemoryStream(data, writable: false);
        using var r = new BinaryReader(ms, Encoding.UTF8);
        byte version = r.ReadByte();
        // Only versions 4 and 5 are known; 5 differs only by the orientation block after the
        // blueprints.
        if (version != 4 && version != 5) throw new InvalidDataException($"Unsupported settlement view version {version}.");
        var packet = new SettlementViewPacket();
        int n = AgentProtocol.ReadCount(r);
        for (int i = 0; i < n; i++) packet.Settlements.Add(new SettlementView
        {
            Id = AgentProtocol.ReadGuid(r), Name = r.ReadString(), StrategyId = r.ReadString(),
            Center = AgentProtocol.ReadVec(r), ColorRgba = r.ReadUInt32(), Residents = r.ReadInt32(),
            TerritoryRadius = r.ReadSingle(), TerritoryStrength = r.ReadSingle()
        });
        int count = AgentProtocol.ReadCount(r);
        for (int i = 0; i < count; i++) packet.Buildings.Add(new BuildingView
        {
            Id = AgentProtocol.ReadGuid(r), SettlementId = AgentProtocol.ReadGuid(r), WorksiteId = r.ReadString(),
            Position = AgentProtocol.ReadVec(r), Up = AgentProtocol.ReadVec(r), Yaw = r.ReadSingle(),
            Size = AgentProtocol.ReadVec(r), ColorRgba = r.ReadUInt32(), Progress = r.ReadSingle(),
            Completed = r.ReadBoolean(), OwnerPlayer = r.ReadString()
        });
        int blueprintCount = AgentProtocol.ReadCount(r);
        for (int i = 0; i < blueprintCount; i++) packet.Blueprints.Add(new BlueprintOption
        {
            WorksiteId = r.ReadString(), Size = AgentProtocol.ReadVec(r), Costs = r.ReadString(),
            Tools = r.ReadString(), Recipes = r.ReadString()
        });
        if (version == 5)
        {
            var byId = IndexBuildings(packet.Buildings);
            var seen = new HashSet<Guid>();
            int angled = AgentProtocol.ReadCount(r);
            // A version 5 packet must carry between one and Buildings.Count orientation rows; zero
            // rows would belong to version 4.
            if (angled == 0 || angled > packet.Buildings.Count)
                throw new InvalidDataException("Invalid building orientation count.");
            for (int i = 0; i < angled; i++)
            {
                var id = AgentProtocol.ReadGuid(r);
                float pitch = r.ReadSingle(), roll = r.ReadSingle();
                // A row fails if its id is unknown or repeated, if either angle is out of range,
                // or if both angles are zero.
                if (!byId.TryGetValue(id, out var building) || !seen.Add(id) ||
                    !ValidAngle(pitch) || !ValidAngle(roll) || (pitch == 0 && roll == 0))
                    throw new InvalidDataException("Invalid building orientation.");
                building.Pitch = pitch;
                building.Roll = roll;
            }
        }
        // A value of -1 marks the end of the data; any other value is the next section tag.
        int suffix = ms.Position < ms.Length ? r.ReadByte() : -1;
        if (suffix == 1)
        {
            byte rights = r.ReadByte();
            // The rights byte must be 0 or 1, and the check below also rejects 0, so a section 1
            // always means rights are active.
            if (rights > 1) throw new InvalidDataException("Invalid building view suffix.");
            packet.BuildingRightsActive = rights != 0;
            // Unlike IndexBuildings, this index allows an empty Id, but a mapping can never target
            // one because empty sites are rejected below.
            var byId = new Dictionary<Guid, BuildingView>();
            foreach (var building in packet.Buildings)
            {
                if (byId.ContainsKey(building.Id))
                    throw new InvalidDataException("Duplicate site in building view.");
                byId.Add(building.Id, building);
            }
            var seen = new HashSet<Guid>();
            int mappingCount = AgentProtocol.ReadCount(r);
            if (!packet.BuildingRightsActive || mappingCount > packet.Buildings.Count)
                throw new InvalidDataException("Invalid building view suffix.");
            for (int i = 0; i < mappingCount; i++)
            {
                Guid site = AgentProtocol.ReadGuid(r), building = AgentProtocol.ReadGuid(r), owner = AgentProtocol.ReadGuid(r);
                // Each mapping needs three nonempty ids, a building id different from its site id,
                // and a known site, and no site may appear twice.
                if (site == Guid.Empty || building == Guid.Empty || site == building ||
                    owner == Guid.Empty || !byId.TryGetValue(site, out var item) || !seen.Add(site))
                    throw new InvalidDataException("Invalid building view mapping.");
                item.BuildingId = building;
                item.OwnerId = owner;
            }
            suffix = ms.Position < ms.Length ? r.ReadByte() : -1;
        }
        if (suffix == 2)
        {
            string id = r.ReadString(), hash = r.ReadString();
            // An empty id with an empty hash means no packet-level catalog; any other pair must
            // pass ValidCatalog.
            if (id.Length != 0 || hash.Length != 0)
            {
                if (!ValidCatalog(id, hash)) throw new InvalidDataException("Invalid module catalog.");
            }
            packet.ModuleCatalogId = id; packet.ModuleCatalogHash = hash;
            int catalogEntryCount = AgentProtocol.ReadCount(r);
            // There can be at most one entry per building. A section with no entries must carry a
            // packet-level id, matching Serialize, which writes a valid pair only when the id is
            // set.
            if (catalogEntryCount > packet.Buildings.Count || (catalogEntryCount == 0 && id.Length == 0))
                throw new InvalidDataException("Invalid module catalog suffix.");
            // Buildings are indexed only when entries exist, so a section that holds just the
            // packet-level catalog does not require unique building ids.
            var byId = catalogEntryCount > 0 ? IndexBuildings(packet.Buildings) : new Dictionary<Guid, BuildingView>();
            var seen = new HashSet<Guid>();
            for (int i = 0; i < catalogEntryCount; i++)
            {
                var site = AgentProtocol.ReadGuid(r);
                string itemId = r.ReadString(), itemHash = r.ReadString();
                if (!byId.TryGetValue(site, out var building) || !seen.Add(site) ||
                    !ValidCatalog(itemId, itemHash))
                    throw new InvalidDataException("Invalid site module catalog.");
                // Sets the building's catalog pair, which section 3 below relies on to bind
                // metadata.
                building.CatalogId = itemId; building.CatalogHash = itemHash;
            }
            suffix = ms.Position < ms.Length ? r.ReadByte() : -1;
        }
        if (suffix == 3)
        {
            packet.ModuleCatalogs = ModuleCatalogView.ReadAll(r);
            // Applies the same binding rule as Serialize, after section 2 has filled in the
            // building catalog pairs.
            var named = new HashSet<string>(
                packet.Buildings.Select(b => b.CatalogId + "|" + b.CatalogHash),
                StringComparer.Ordinal)
            {
                packet.ModuleCatalogId + "|" + packet.ModuleCatalogHash
            };
            if (packet.ModuleCatalogs.Any(c => !named.Contains(c.Id + "|" + c.Hash)))
                throw new InvalidDataException("Unbound module catalog metadata.");
            suffix = ms.Position < ms.Length ? r.ReadByte() : -1;
        }
        // Anything left here, whether an unknown tag or a known tag out of order such as 1 after
        // 2, fails the whole packet.
        if (suffix != -1) throw new InvalidDataException("Unsupported building view suffix.");
        return packet;
    }

    /// <summary>
    /// Accepts an id that is not blank, is at most 128 characters and has no leading or trailing
    /// whitespace, with a hash of exactly 64 lowercase hex digits; an uppercase hex digit fails.
    /// </summary>
    private static bool ValidCatalog(string? id, string? hash)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > MaxCatalogText ||
            id.Trim() != id || hash is null || hash.Length != 64) return false;
        foreach (char c in hash)
            if (!((c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'))) return false;
        return true;
    }

    private const int MaxCatalogText = 128;

    /// <summary>
    /// True for finite values from -180 through 180 inclusive; 180 passes, while 180.5 and NaN
    /// fail.
    /// </summary>
    private static bool ValidAngle(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value is >= -180f and <= 180f;

    /// <summary>
    /// Maps Id to building for the orientation and catalog checks, throwing on an empty or repeated
    /// Id.
    /// </summary>
    private static Dictionary<Guid, BuildingView> IndexBuildings(List<BuildingView> buildings)
    {
        var byId = new Dictionary<Guid, BuildingView>();
        foreach (var building in buildings)
        {
            if (building.Id == Guid.Empty || byId.ContainsKey(building.Id))
                throw new InvalidDataException("Invalid building orientation site.");
            byId.Add(building.Id, building);
        }
        return byId;
    }
}
