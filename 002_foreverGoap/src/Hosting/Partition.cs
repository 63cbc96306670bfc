using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Agents;
using forever.Goap.Protocol;

namespace forever.Goap.Hosting;

public static class PartitionModes {
    /// <summary>
    /// Matching is trimmed and case-insensitive. Null, blank or unknown text returns false and
    /// leaves mode as City.
    /// </summary>
    public static bool TryParse(string? text, out PartitionMode mode) {
        switch ((text ?? "").Trim().ToLowerInvariant()) {
            case "city" or "settlement" or "town": mode = PartitionMode.City; return true;
            case "dynamic" or "bucket":            mode = PartitionMode.Dynamic; return true;
            case "thematic" or "role" or "roles":  mode = PartitionMode.Thematic; return true;
            default: mode = PartitionMode.City; return false;
        }
    }
}

/// <summary>The world's settlement/resident anatomy — the only thing the
/// partition directory needs from the world (cheap: ids, not beliefs).</summary>
public sealed class WorldShape {
    public static WorldShape Of(AgentWorld world) {
        var shape = new WorldShape();
        // Settlement ids are the keys of SettlementLoad, and its second value is ignored.
        // Settlement order follows that enumeration.
        foreach (var (settlementID, _) in world.SettlementLoad()) {
            shape.Settlements.Add((settlementID, world.ResidentIds(settlementID).ToList()));
        }

        shape.Independents.AddRange(world.IndependentIds());
        return shape;
    }
    public List<(Guid settlementID, List<Guid> residents)> Settlements = new();
    public List<Guid> Independents = new();
}

/// <summary>A desired unit: a narrow sub-role over an actor/settlement
/// subset. The directory derives these from settlements.</summary>
public sealed class PartitionUnit {
    public string Key => Scope.Key;
    public string Role => Scope.Role;
    public long Epoch => Scope.Epoch;
    public UnitScope Scope = new();
    /// <summary>Units of one group move between services together
    /// (City mode: a settlement's whole tree moves as one unit).</summary>
    public string Group = "";
    public int Weight;
    public string? Owner;
}

/// <summary>A connected planner service; ownership eligibility per role is
/// data (fungible workers → many roles; a thin high-speed IA → its two).</summary>
public sealed class PartitionService {
    public string Id = "";
    public HashSet<string> Roles = new(StringComparer.OrdinalIgnoreCase);
    public int Workers = 1;
    /// <summary>
    /// An empty role set means the service accepts every role.
    /// </summary>
    public bool Accepts(string role) => Roles.Count == 0 || Roles.Contains(role);
}

/// <summary>Owns "who plans what". Derives units from the world shape
/// (settlement-rooted whenever possible — each scope knows its own
/// settlement), assigns them to services by load share (pick a service for
/// a task, mind capacity), meters load, and moves work away from the
/// busiest service.
/// Change-only: <see cref="Update"/> returns per-service grant/revoke
/// messages only for actual ownership movement.</summary>
public sealed class PartitionDirectory {
    public PartitionMode Mode { get; }
    public int BucketSize { get; }
    public IReadOnlyCollection<PartitionUnit> Units => units.Values;
    public IReadOnlyCollection<PartitionService> Services => services.Values;
    /// <summary>Total ownership changes so far — a scenario's metric for
    /// "how much did the topology churn" (e.g. found_settlement).</summary>
    public long Reassignments { get; private set; }

    readonly Dictionary<string, PartitionUnit> units = new(StringComparer.Ordinal);
    readonly Dictionary<string, PartitionService> services = new(StringComparer.Ordinal);
    // Dynamic mode: residents ride long-lived buckets.
    readonly Dictionary<Guid, int> bucketOf = new();
    readonly List<HashSet<Guid>> buckets = new();
    long epoch;

    public PartitionDirectory(PartitionMode mode, int bucketSize = 25) {
        Mode = mode;
        // Zero or negative sizes become 1, so a bucket always has room for at least one resident.
        BucketSize = Math.Max(1, bucketSize);
    }

    public bool TryGetUnit(string key, out PartitionUnit unit) {
        return units.TryGetValue(key, out unit!);
    }

    public void AddService(string id, IEnumerable<string> roles, int workers) {
        // Workers is at least 1, so the per-worker load divisions never divide by zero.
        var service = new PartitionService { Id = id, Workers = Math.Max(1, workers) };
        foreach (var role in roles.Where(r => !string.IsNullOrWhiteSpace(r))) {
            service.Roles.Add(role.Trim());
        }

        // Re-adding an id replaces the service, but units keep that id as Owner. The next Update
        // keeps them only if the new role set accepts every member.
        services[id] = service;
    }

    public void RemoveService(string id) {
        services.Remove(id);
        foreach (var unit in units.Values.Where(u => u.Owner == id)) {
            unit.Owner = null; // drained by the next Update
        }
    }

    public double LoadOf(string serviceId) {
        return units.Values.Where(u => u.Owner == serviceId).Sum(u => u.Weight);
    }

    public int UnitCount(string serviceId) {
        return units.Values.Count(u => u.Owner == serviceId);
    }

    /// <summary>The service owning a unit, or "" when the unit is unknown
    /// or unowned.</summary>
    public string OwnerOf(string unitKey) {
        return units.TryGetValue(unitKey, out var unit) ? unit.Owner ?? "" : "";
    }

    /// <summary>Reconcile units and assignments with the world's shape;
    /// returns the per-service ownership changes.</summary>
    public Dictionary<string, AssignMessage> Update(WorldShape shape) {
        var changes = new Dictionary<string, AssignMessage>(StringComparer.Ordinal);
        // Messages are created on first use, so only services with actual changes appear in the
        // result.
        AssignMessage Changes(string service) {
            if (!changes.TryGetValue(service, out var msg)) {
                changes[service] = msg = new AssignMessage();
            }

            return msg;
        }

        var desired = Derive(shape);

        // 1) Retire units that ceased to exist (dead settlements); their
        //    old owner learns to revoke.
        foreach (var unit in units.Values.Where(u => !desired.ContainsKey(u.Key)).ToList()) {
            if (unit.Owner != null && services.ContainsKey(unit.Owner)) {
                Changes(unit.Owner).Revoked.Add(unit.Key);
            }

            units.Remove(unit.Key);
        }

        // 2) Refresh geometry of survivors, add new units (unowned).
        foreach (var derived in desired.Values) {
            if (units.TryGetValue(derived.Key, out var existing)) {
                // Owner and Epoch are left untouched here, so intents the current owner builds
                // against the existing epoch stay valid.
                existing.Scope.ActorIds = derived.Scope.ActorIds;
                existing.Scope.SettlementIds = derived.Scope.SettlementIds;
                existing.Weight = derived.Weight;
                existing.Group = derived.Group;
            } else {
                units[derived.Key] = derived;
            }
        }

        // 3) Group assignment: a group moves as a unit (one settlement tree).
        //    Keep its owner while it holds (preserves plan continuity).
        foreach (var group in units.Values.GroupBy(u => u.Group).ToList()) {
            var members = group.ToList();
            // A group keeps a current owner only if that service is still registered and accepts
            // every member's role. Stray members are then pulled to it.
            var owner = members.Select(u => u.Owner).FirstOrDefault(o =>
                o != null && services.TryGetValue(o, out var s) &&
                members.All(m => s.Accepts(m.Role)));
            if (owner is null || !members.All(u => u.Owner == owner)) {
                // This can be null when no service accepts all roles. Assign then revokes and
                // clears the owners.
                owner ??= LeastLoaded(members, null);
                Assign(members, owner, Changes);
            }
        }

        // At most one rebalancing move per update.
        Rebalance(Changes);
        return changes;
    }

    /// <summary>The ownership gate for intents: unknown unit, non-owner,
    /// stale epoch, then the role's kind and actor checks; null when
    /// allowed.</summary>
    public string? Validate(IntentMessage intent, string serviceId) {
        if (!units.TryGetValue(intent.UnitKey, out var unit)) {
            return "unknown_unit";
        }

        if (unit.Owner != serviceId) {
            return "not_owner";
        }

        if (unit.Epoch != intent.Epoch) {
            return "stale_epoch";
        }

        switch (unit.Role) {
            case "strategy":
                // Strategy intents must carry an empty ActorId.
                return intent.Kind is "found_settlement" or "migrate" or "pioneer" &&
                       intent.ActorId == Guid.Empty
                    ? null
                    : "kind_not_allowed";
            case "town":
                if (!IntentKinds.IsTownKind(intent.Kind)) {
                    return "kind_not_allowed";
                }

                // For town units the intent's ActorId is checked against the settlement id.
                return unit.Scope.SettlementIds.Contains(intent.ActorId)
                    ? null
                    : "actor_not_in_unit";
            // Covers residents, independents and bucket units.
            default:
                if (!IntentKinds.IsResidentKind(intent.Kind)) {
                    return "kind_not_allowed";
                }

                return unit.Scope.ActorIds.Contains(intent.ActorId)
                    ? null
                    : "actor_not_in_unit";
        }
    }

    void Assign(List<PartitionUnit> members, string? owner, Func<string, AssignMessage> changes) {
        foreach (var unit in members) {
            if (unit.Owner == owner) {
                continue;
            }

            if (unit.Owner != null && services.ContainsKey(unit.Owner)) {
                changes(unit.Owner).Revoked.Add(unit.Key);
            }

            unit.Owner = owner;
            // The epoch is a single counter across all units and is bumped on every move, even to
            // null. A former owner's intents then fail as stale_epoch.
            unit.Scope.Epoch = ++epoch;
            if (owner != null) {
                // Only grants are counted. Moving a unit to null bumps the epoch but not
                // Reassignments.
                Reassignments++;
                changes(owner).Granted.Add(new UnitLease {
                    Key = unit.Key, Role = unit.Role, Epoch = unit.Epoch,
                });
            }
        }
    }

    /// <summary>Least-loaded service (relative load first — load/workers — so
    /// a 20-worker scale-host and 1-worker services share fairly) that
    /// accepts every member's role.</summary>
    string? LeastLoaded(List<PartitionUnit> members, string? exclude) {
        return services.Values
            .Where(s => s.Id != exclude && members.All(m => s.Accepts(m.Role)))
            .OrderBy(s => (LoadOf(s.Id) + 1) / s.Workers)
            .ThenBy(s => s.Id, StringComparer.Ordinal)
            .Select(s => s.Id)
            .FirstOrDefault();
    }

    void Rebalance(Func<string, AssignMessage> changes) {
        if (services.Count < 2) {
            return;
        }

        // relative load (weight per worker) so heterogeneous pools balance
        double Rel(PartitionService s, double delta = 0) =>
            (LoadOf(s.Id) + delta) / s.Workers;

        var busiest = services.Values.OrderByDescending(s => Rel(s)).First();
        // Move a group (whole tree) only if it relieves without ping-pong:
        // post-move busiest load ≥ target's.
        foreach (var group in units.Values
                     .Where(u => u.Owner == busiest.Id)
                     .GroupBy(u => u.Group)
                     .OrderByDescending(g => g.Sum(u => u.Weight))) {
            var members = group.ToList();
            var weight = members.Sum(u => u.Weight);
            var target = services.Values
                .Where(s => s != busiest && members.All(m => s.Accepts(m.Role)))
                .OrderBy(s => Rel(s))
                .FirstOrDefault();
            // Busiest 2 workers at load 10, target 1 worker at load 2. Weight 4 gives 6/2=3
            // against 6/1=6, so no move. Weight 2 gives 8/2=4 against 4/1=4, so it moves.
            if (target != null && Rel(busiest, -weight) >= Rel(target, weight)) {
                Assign(members, target.Id, changes);
                return;
            }
        }
    }

    /// <summary>Object → unit shape, by mode. City: a settlement's town unit
    /// and residents unit share one group, so the whole tree moves
    /// together.</summary>
    Dictionary<string, PartitionUnit> Derive(WorldShape shape) {
        var result = new Dictionary<string, PartitionUnit>(StringComparer.Ordinal);
        void Add(string key, string role, string group, int weight,
                 IEnumerable<Guid>? settlements = null, IEnumerable<Guid>? actors = null,
                 bool all = false) {
            // Weight is at least 1, so every unit adds to its owner's load.
            var unit = new PartitionUnit { Group = group, Weight = Math.Max(1, weight) };
            unit.Scope.Key = key;
            unit.Scope.Role = role;
            unit.Scope.AllSettlements = all;
            if (settlements != null) {
                unit.Scope.SettlementIds = new HashSet<Guid>(settlements);
            }

            if (actors != null) {
                unit.Scope.ActorIds = new HashSet<Guid>(actors);
            }

            result[key] = unit;
        }

        // The strategy unit always exists and spans all settlements.
        Add("strategy", "strategy", "strategy", 2, all: true);
        if (shape.Independents.Count > 0) {
            Add("independents", "independents", "independents",
                shape.Independents.Count, actors: shape.Independents);
        }

        foreach (var (settlementID, residents) in shape.Settlements) {
            // The "N" format gives 32 hex digits without hyphens, so keys stay stable for a
            // settlement.
            var s = settlementID.ToString("N");
            // In other modes the town and residents units form separate groups and can land on
            // different services.
            var group = Mode == PartitionMode.City ? "city:" + s : "town:" + s;
            Add("town:" + s, "town", group, 5, settlements: new[] {
                settlementID,
            });
            // In Dynamic mode residents are carried by buckets, not per-settlement units.
            if (Mode != PartitionMode.Dynamic && residents.Count > 0) {
                Add("residents:" + s, "residents",
                    Mode == PartitionMode.City ? group : "residents:" + s,
                    residents.Count, actors: residents);
            }
        }

        if (Mode == PartitionMode.Dynamic) {
            // Only settled residents are bucketed. Independents keep their own unit.
            UpdateBuckets(shape.Settlements.SelectMany(s => s.residents));
            for (var i = 0; i < buckets.Count; i++) {
                // An empty bucket yields no unit, so step 1 of Update retires its key. A later
                // newcomer can refill it, bringing the key back as a new, unowned unit.
                if (buckets[i].Count > 0) {
                    Add("bucket:" + i, "residents", "bucket:" + i,
                        buckets[i].Count, actors: buckets[i]);
                }
            }
        }

        return result;
    }

    /// <summary>Long-lived buckets: existing members keep their home bucket;
    /// residents that are gone are removed; newcomers fill the emptiest
    /// non-full bucket; an emptied bucket yields no unit.</summary>
    void UpdateBuckets(IEnumerable<Guid> residents) {
        var alive = new HashSet<Guid>(residents);
        // ToList is needed because bucketOf is modified inside the loop.
        foreach (var id in bucketOf.Keys.Where(id => !alive.Contains(id)).ToList()) {
            buckets[bucketOf[id]].Remove(id);
            bucketOf.Remove(id);
        }

        // Ordering newcomers by Guid makes placement independent of input order.
        foreach (var id in alive.Where(id => !bucketOf.ContainsKey(id)).OrderBy(x => x)) {
            // emptiest non-full bucket; a new bucket only when all are full
            var target = -1;
            for (var i = 0; i < buckets.Count; i++) {
                if (buckets[i].Count < BucketSize &&
                    (target < 0 || buckets[i].Count < buckets[target].Count)) {
                    target = i;
                }
            }

            if (target < 0) {
                buckets.Add(new HashSet<Guid>());
                target = buckets.Count - 1;
            }

            buckets[target].Add(id);
            bucketOf[id] = target;
        }
    }
}
