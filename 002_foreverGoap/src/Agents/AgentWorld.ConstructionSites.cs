using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        /// <summary>How much of a site's cost slot is not already physically committed. Committed means delivered blocks,
        /// blocks carried by a resident heading to that site, or blocks held for a player-delivery parcel that is being
        /// transported to that site.</summary>
        internal int Outstanding(Settlement s, Building site, int costIndex)
        {
            if (site.Blueprint == null || costIndex < 0 || costIndex >= site.Blueprint.Costs.Count) return 0;
            int remaining = site.Blueprint.Costs[costIndex].Amount - site.Record.Delivered[costIndex];
            if (remaining <= 0) return 0;
            if (s != null)
                foreach (Resident r in s.Residents)
                    if (r.Task?.Kind == "construct" && r.Task.SiteId == site.Record.Id && r.Record.CarryAmount > 0
                        && r.Record.CarryKey.Length > 0 && FirstOpenCost(site, r.Record.CarryKey) == costIndex)
                        remaining -= r.Record.CarryAmount;
            int[] taken = new int[site.Blueprint.Costs.Count];
            foreach (var load in playerLoads.Values)
                if (load.Site == site.Record.Id)
                    foreach (KeyValuePair<string, int> item in load.Items)
                    {
                        // Held units spill across matching slots in order, as DeliverToPlayerSite does.
                        int left = item.Value;
                        for (int i = 0; i <= costIndex && left > 0; i++)
                        {
                            if (!catalog.Matches(site.Blueprint.Costs[i], item.Key)) continue;
                            int amount = Math.Min(left, Math.Max(0, site.Blueprint.Costs[i].Amount - site.Record.Delivered[i] - taken[i]));
                            taken[i] += amount; left -= amount;
                            if (i == costIndex) remaining -= amount;
                        }
                    }
            // Carried and held amounts together can exceed what is missing, so the result is
            // clamped at zero.
            return Math.Max(0, remaining);
        }

        /// <summary>The first cost slot that still lacks material and accepts the given resource, or -1.</summary>
        private int FirstOpenCost(Building site, string key)
        {
            for (int i = 0; i < site.Blueprint.Costs.Count; i++)
                if (site.Record.Delivered[i] < site.Blueprint.Costs[i].Amount && catalog.Matches(site.Blueprint.Costs[i], key))
                    return i;
            return -1;
        }

        /// <summary>The seconds needed to place one delivered resource unit. Construction remains slower than manual placement.</summary>
        public static double ConstructionSecondsPerUnit(BlueprintDef blueprint)
            => Math.Max(2, blueprint.SecondsPerResourceUnit) * 2;
        /// <summary>
        /// Returns 0 for an unknown site. Otherwise SecondsPerResourceUnit 3 gives 6, and anything
        /// below 2 gives 4.
        /// </summary>
        public double PlayerSiteSecondsPerUnit(Guid siteId)
        {
            if (!buildingById.TryGetValue(siteId, out Building site) || site.Blueprint == null) return 0;
            return ConstructionSecondsPerUnit(site.Blueprint);
        }

        /// <summary>The materials a held player delivery may still add to a construction site. Holding does not change the site until
        /// the adapter has driven there; until it does, ReleasePlayerDelivery makes the materials available again.</summary>
        public bool HoldPlayerDelivery(Guid loadId, Guid siteId, IReadOnlyDictionary<string, int> items,
                                       out Dictionary<string, int> held)
        {
            // Created before any check, so the out value is an empty dictionary on every failure.
            held = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // A duplicate load id is refused, so an existing hold is never overwritten.
            if (loadId == Guid.Empty || playerLoads.ContainsKey(loadId) || items == null) return false;
            // PlayerSiteNeeds already subtracts every other held load, so two holds cannot reserve
            // the same missing units. It is empty for unknown, completed or non-player sites, and
            // then the hold fails.
            Dictionary<string, int> remaining = PlayerSiteNeeds(siteId);
            foreach (KeyValuePair<string, int> item in items)
                if (item.Value > 0 && remaining.TryGetValue(item.Key, out int need) && need > 0)
                {
                    int amount = Math.Min(item.Value, need);
                    held[item.Key] = held.TryGetValue(item.Key, out int current) ? current + amount : amount;
                    // Lowering the remaining need caps keys that differ only in case at a single
                    // combined need.
                    remaining[item.Key] = need - amount;
                }
            if (held.Count == 0) return false;
            // The stored copy keeps the reservation from changing if the caller edits the returned
            // dictionary.
            playerLoads[loadId] = (siteId, new Dictionary<string, int>(held, StringComparer.OrdinalIgnoreCase));
            return true;
        }
        public bool HoldPlayerDelivery(Guid loadId, Guid siteId, IReadOnlyDictionary<string, int> items)
            => HoldPlayerDelivery(loadId, siteId, items, out _);

        /// <summary>Return an unarrived delivery to admission. Used when walking or cancellation terminates without
        /// reaching the site.</summary>
        public bool ReleasePlayerDelivery(Guid loadId) => playerLoads.Remove(loadId);

        /// <summary>Close a held delivery once its action has physically arrived. Exact items consumed by the immediate action win;
        /// otherwise every held item is delivered. A consumed quantity never exceeds what was held.</summary>
        public bool CompletePlayerDelivery(Guid loadId, IReadOnlyDictionary<string, int> consumed, out bool completed)
        {
            completed = false;
            if (!playerLoads.TryGetValue(loadId, out var load)) return false;
            // The hold is removed before delivering, so it is gone even when the site no longer
            // exists and delivery returns false.
            playerLoads.Remove(loadId);
            var exact = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, int> item in load.Items)
            {
                // A held key missing from consumed yields 0 and is dropped. For example, held wood
                // 5 and consumed wood 8 delivers 5. Held units that are not consumed are released,
                // not delivered.
                int amount = consumed == null ? item.Value
                    : Math.Min(item.Value, consumed.FirstOrDefault(c => string.Equals(c.Key, item.Key, StringComparison.OrdinalIgnoreCase)).Value);
                if (amount > 0) exact[item.Key] = amount;
            }
            return DeliverToPlayerSite(load.Site, exact, out completed);
        }
        public bool CompletePlayerDelivery(Guid loadId, out bool completed) => CompletePlayerDelivery(loadId, null, out completed);
        public int HeldPlayerLoads => playerLoads.Count;

        /// <summary>Tools are capabilities held in stock, not materials to spend.</summary>
        private bool HasTools(Settlement s, BlueprintDef blueprint)
            => blueprint.Tools.All(tool => s.Record.Stock.Where(x => catalog.Matches(tool, x.Key)).Sum(x => x.Value) >= Math.Max(1, tool.Amount));

        private string PickStock(Settlement s, string target) => PickStock(s.Record.Stock, target);
        /// <summary>A "food" target takes whichever edible stock is most plentiful.</summary>
        private string PickStock(IDictionary<string, int> stock, string target)
        {
            // The match ignores case. Ties keep stock enumeration order, and null means nothing
            // edible is in stock.
            if (string.Equals(target, "food", StringComparison.OrdinalIgnoreCase))
                return stock.Where(x => x.Value > 0 && catalog.IsFood(x.Key))
                            .OrderByDescending(x => x.Value).Select(x => x.Key).FirstOrDefault();
            return stock.TryGetValue(target, out int have) && have > 0 ? target : null;
        }
        private string PickStock(Settlement s, ResourceSelector selector) => s.Record.Stock
            .Where(x => x.Value > 0 && catalog.Matches(selector, x.Key))
            .OrderByDescending(x => x.Value).Select(x => x.Key).FirstOrDefault();
        private static int TakeStock(Settlement s, string key, int amount)
            => StockLedger.Take(s.Record, key, amount);

        private bool StillWanted(Settlement s, RecipeDef recipe)
        {
            foreach (string output in recipe.Outputs)
            {
                if (s.Record.Orders.TryGetValue(output, out int ordered) && ordered > 0) return true;
                if (catalog.IsFood(output) && s.Record.Orders.TryGetValue("food", out int meal) && meal > 0) return true;
                s.Record.Stock.TryGetValue(output, out int have);
                int needed = 0;
                // Only the settlement's own buildings count, so player sites never make a recipe
                // wanted. Delivered may be shorter than Costs, and missing entries count as 0.
                foreach (Building b in s.Buildings)
                {
                    if (b.Record.Completed || b.Blueprint == null) continue;
                    for (int i = 0; i < b.Blueprint.Costs.Count; i++)
                        if (catalog.Matches(b.Blueprint.Costs[i], output))
                            needed += Math.Max(0, b.Blueprint.Costs[i].Amount
                                - (i < b.Record.Delivered.Length ? b.Record.Delivered[i] : 0));
                }
                // For example, 10 units still needed across sites with 4 in stock keeps the recipe
                // wanted.
                if (needed > have) return true;
            }
            return false;
        }
        private void ReduceOrder(Settlement s, string key, int amount)
        {
            // An edible key also reduces the "food" order. The empty string stands for "no second
            // order" and is skipped.
            foreach (string wanted in new[] { key, catalog.IsFood(key) ? "food" : "" })
            {
                if (wanted.Length == 0 || !s.Record.Orders.TryGetValue(wanted, out int current)) continue;
                // An order reaching zero or less is removed, never stored as zero or negative.
                if (current - amount > 0) s.Record.Orders[wanted] = current - amount;
                else s.Record.Orders.Remove(wanted);
            }
        }
        private Building StorageFor(Settlement s, Protocol.Vec3 from)
            => s.Buildings.Where(b => b.Record.Completed && b.Def.IsStorage).OrderBy(b => Protocol.Vec3.Distance(b.Record.Position, from)).FirstOrDefault() ?? s.Buildings[0];
        private Building Nearest(Resident r, IEnumerable<Building> candidates)
            => candidates.OrderBy(b => Protocol.Vec3.Distance(b.Record.Position, r.Record.Position)).FirstOrDefault();
        private Protocol.Vec3 Offset(Protocol.Vec3 center, double radius)
        {
            // Sites are laid on a tangent plane and converted with adapter.ProjectToSurface, not uniformly scaled from the
            // planet center. On a planet, scaling a tangent vector pushes points inward: terrain subsamples sink and buildings
            // float above their ground.
            Protocol.Vec3 normal = center.Normalized();
            Protocol.Vec3 axis = normal;
            // The helper axis is switched to X when the normal is within about 25 degrees of the Y
            // axis, because a cross product with a nearly parallel vector collapses toward zero
            // length.
            Protocol.Vec3 tangent = Protocol.Vec3.Cross(axis, Math.Abs(axis.Y) < 0.9
                ? new Protocol.Vec3(0, 1, 0) : new Protocol.Vec3(1, 0, 0)).Normalized();
            Protocol.Vec3 bitangent = Protocol.Vec3.Cross(normal, tangent);
            double angle = random.NextDouble() * Math.PI * 2;
            // Taking the square root of the random draw spreads points evenly over the disc's
            // area; a linear draw would crowd them toward the center.
            double distance = radius * Math.Sqrt(random.NextDouble());
            return adapter.ProjectToSurface(center + tangent * (Math.Cos(angle) * distance)
                                                     + bitangent * (Math.Sin(angle) * distance));
        }
        /// <summary>Half the horizontal diagonal of the scaled footprint serves as the collision radius.</summary>
        private double FootprintRadius(WorksiteDef def)
            => 0.5 * Math.Sqrt(def.ScaleX * def.ScaleX + def.ScaleZ * def.ScaleZ) * Scale(def);
        /// <summary>A worksite's scale counts in BuildingScale metres; a construction part's (placement mode Component)
        /// is its module's size in metres.</summary>
        private double Scale(WorksiteDef def)
            => string.Equals(def.PlacementMode, "Component", StringComparison.Ordinal) ? 1 : options.BuildingScale;
        /// <summary>
        /// IsChild does not clamp negative ages, so a birth time in the future still counts as a
        /// child.
        /// </summary>
        private bool IsChild(Resident r) => (Hours - r.Record.BornHours) / 24d < options.ChildDays;
        /// <summary>
        /// Working starts at 14/18 of ChildDays. With ChildDays 18, a resident works from day 14
        /// yet stays a child, and cannot keep a partner, until day 18.
        /// </summary>
        private bool CanWork(Resident r) => AgeDays(r) >= options.ChildDays * 14d / 18d;
        private double AgeDays(Resident r) => Math.Max(0, (Hours - r.Record.BornHours) / 24d);

        private static bool IsWorkTask(string kind)
            => kind is "gather" or "produce" or "construct" or "trade" or "attend_market";
        /// <summary>Clears jobs and work tasks of residents too young to work and dissolves partnerships that involve a child
        /// or are not mutual.</summary>
        private void RepairJuvenileState()
        {
            foreach (Resident resident in residentById.Values)
            {
                if (!CanWork(resident))
                {
                    if (resident.Record.JobId.Length > 0) { resident.Record.JobId = ""; resident.Goal = ""; Dirty = true; }
                    if (resident.Task != null && IsWorkTask(resident.Task.Kind))
                    {
                        resident.Task.FailReason = "too_young_to_work";
                        FinishTask(resident, resident.Task);
                        resident.Goal = "";
                    }
                }
                if (resident.Record.PartnerId == Guid.Empty) continue;
                residentById.TryGetValue(resident.Record.PartnerId, out Resident partner);
                if (IsChild(resident) || partner == null || ReferenceEquals(partner, resident) || IsChild(partner)
                    || partner.Record.PartnerId != resident.Record.Id)
                {
                    // The partner's link is cleared only if it points back here, so a partner
                    // linked to someone else keeps that link.
                    if (partner != null && partner.Record.PartnerId == resident.Record.Id)
                        partner.Record.PartnerId = Guid.Empty;
                    resident.Record.PartnerId = Guid.Empty;
                    resident.Goal = "";
                    homesDirty = true;
                    Dirty = true;
                }
            }
        }

        /// <summary>Attaches definitions to loaded building state; the delivery array is resized to the blueprint's cost slots.</summary>
        private Building AddBuilding(Settlement s, BuildingRecord record)
        {
            catalog.Worksites.TryGetValue(record.WorksiteId, out WorksiteDef def);
            catalog.Blueprints.TryGetValue(record.WorksiteId, out BlueprintDef blueprint);
            // Delivered must be non-null when a blueprint exists. Resizing keeps counts for
            // surviving slots, trims extra slots and zero-fills new ones.
            if (blueprint != null && record.Delivered.Length != blueprint.Costs.Count)
                Array.Resize(ref record.Delivered, blueprint.Costs.Count);
            // A missing worksite definition becomes a placeholder with only its Id, whose default
            // scales set the radius.
            var b = new Building { Record = record, Def = def ?? new WorksiteDef { Id = record.WorksiteId }, Blueprint = blueprint };
            b.Radius = FootprintRadius(b.Def);
            s.Buildings.Add(b); buildingById[record.Id] = b;
            return b;
        }
        private Building AddPlayerSite(BuildingRecord record)
        {
            catalog.Worksites.TryGetValue(record.WorksiteId, out WorksiteDef def);
            catalog.Blueprints.TryGetValue(record.WorksiteId, out BlueprintDef blueprint);
            if (blueprint != null && record.Delivered.Length != blueprint.Costs.Count)
                Array.Resize(ref record.Delivered, blueprint.Costs.Count);
            var b = new Building { Record = record, Def = def ?? new WorksiteDef { Id = record.WorksiteId }, Blueprint = blueprint };
            b.Radius = FootprintRadius(b.Def);
            // Player sites stay out of settlement building lists, so StillWanted and StorageFor
            // never see them.
            playerSites.Add(b); buildingById[record.Id] = b;
            return b;
        }

        /// <summary>Snapshot of authority-owned, player-funded construction for durable peer confirmation and refresh.</summary>
        public IReadOnlyList<BuildingRecord> PlayerSites => playerSites.Select(b => b.Record).ToList();
        /// <summary>Create a player-owned construction site, assigned to the settlement whose territory holds it.</summary>
        public bool PlacePlayerSite(string ownerPlayer, string worksiteId, Protocol.Vec3 position, float yaw,
                                    out Guid siteId, out string error)
            => PlacePlayerSite(ownerPlayer, worksiteId, position, yaw, null, out siteId, out error);
        /// <param name="building">For a construction part, the sites of the building it joins: it stands where it was
        /// posed, not on the ground below, and only the building's own sites do not make it occupied. Null for a site on
        /// the ground.</param>
        public bool PlacePlayerSite(string ownerPlayer, string worksiteId, Protocol.Vec3 position, float yaw,
                                    ICollection<Guid>? building, out Guid siteId, out string error)
        {
            siteId = Guid.Empty; error = "";
            // Refuse a blank owner rather than normalizing it.
            if (string.IsNullOrWhiteSpace(ownerPlayer)) { error = "unknown_player"; return false; }
            if (!catalog.Blueprints.ContainsKey(worksiteId) || !catalog.Worksites.TryGetValue(worksiteId, out WorksiteDef def))
            { error = "unknown_blueprint"; return false; }
            double radius = FootprintRadius(def);
            var surface = building == null ? adapter.ProjectToSurface(position) : position;
            // Footprints need a gap of one extra unit. Radii 5 and 3 must be at least 9 apart.
            // Player sites and every settlement's buildings are checked.
            if (buildingById.Values.Any(b => building?.Contains(b.Record.Id) != true
                    && Protocol.Vec3.Distance(b.Record.Position, surface) < b.Radius + radius + 1))
            { error = "occupied"; return false; }
            // Guid.Empty means no territory holds the site. RefreshPlayerSiteTerritories reassigns
            // it while it is unfinished.
            var record = new BuildingRecord { Id = Guid.NewGuid(), SettlementId = TerritoryOwner(surface) ?? Guid.Empty,
                WorksiteId = def.Id, Position = surface, Yaw = yaw, OwnerPlayer = ownerPlayer };
            var site = AddPlayerSite(record);
            adapter.ClearFootprint(site.Record.Position, site.Radius + 1);
            Dirty = true; siteId = site.Record.Id;
            return true;
        }
        public Dictionary<string, int> PlayerSiteNeeds(Guid siteId)
        {
            var needs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (!buildingById.TryGetValue(siteId, out Building site) || !playerSites.Contains(site)
                || site.Record.Completed || site.Blueprint == null) return needs;
            // Residents of the settlement owning the territory may already be carrying materials to this site.
            settlementById.TryGetValue(site.Record.SettlementId, out Settlement siteSettlement);
            for (int i = 0; i < site.Blueprint.Costs.Count; i++)
            {
                int outstanding = Outstanding(siteSettlement, site, i);
                string key = CostKey(site.Blueprint.Costs[i]);
                // Slots sharing a key are summed. A slot whose selector matches no resource is
                // left out, so it can never be requested.
                if (outstanding > 0 && key != null) needs[key] = needs.TryGetValue(key, out int current) ? current + outstanding : outstanding;
            }
            return needs;
        }
        public List<string> PlayerSiteTools(Guid siteId)
            => buildingById.TryGetValue(siteId, out Building site) && site.Blueprint != null
                   ? site.Blueprint.Tools.Select(CostKey).Where(k => k != null).ToList() : new List<string>();
        /// <summary>Apply a player parcel this adapter has physically arrived with.</summary>
        public bool DeliverToPlayerSite(Guid siteId, IReadOnlyDictionary<string, int> items, out bool completed)
        {
            completed = false;
            if (!buildingById.TryGetValue(siteId, out Building site) || !playerSites.Contains(site)
                || site.Blueprint == null) return false;
            // An already completed site reports completion and ignores the items.
            if (site.Record.Completed) { completed = true; return true; }
            bool added = false;
            foreach (KeyValuePair<string, int> item in items)
            {
                int remaining = item.Value;
                // One item may spill across several matching slots in order. With wood slots of 4
                // (2 delivered) and 5, a parcel of 6 wood puts 2 into the first and 4 into the
                // second. Anything beyond all slots is discarded.
                for (int i = 0; i < site.Blueprint.Costs.Count && remaining > 0; i++)
                {
                    if (!catalog.Matches(site.Blueprint.Costs[i], item.Key)) continue;
                    int amount = Math.Min(remaining, site.Blueprint.Costs[i].Amount - site.Record.Delivered[i]);
                    // An over-delivered slot gives a negative amount and is skipped.
                    if (amount <= 0) continue;
                    site.Record.Delivered[i] += amount;
                    added = true; remaining -= amount;
                }
            }
            // This also runs when nothing was added, so a blueprint with no costs completes on its
            // first delivery.
            if (site.Blueprint.Costs.Select((c, i) => site.Record.Delivered[i] >= c.Amount).All(x => x))
            { site.Record.Completed = true; adapter.ClearFootprint(site.Record.Position, site.Radius + 1); }
            // Revision moves only when material landed, but Dirty is set on every accepted call.
            if (added) site.Record.Revision++;
            Dirty = true; completed = site.Record.Completed;
            return true;
        }

        public List<Protocol.BlueprintOption> BlueprintOptions()
            => catalog.Blueprints.Values.OrderBy(b => b.WorksiteId, StringComparer.Ordinal)
                .Select(b => (b, def: catalog.Worksites.TryGetValue(b.WorksiteId, out WorksiteDef def) ? def : null))
                .Where(x => x.def != null)
                .Select(x => new Protocol.BlueprintOption
                {
                    WorksiteId = x.def.Id,
                    Size = new Protocol.Vec3(x.def.ScaleX, x.def.ScaleY, x.def.ScaleZ) * Scale(x.def),
                    // The stock token is the resource id (the selector's authored key, otherwise the first catalog key it matches) so a client can map a blueprint's
                    // costs and tools straight back to the world catalog without re-deriving selector behaviour.
                    Costs = string.Join(";", x.b.Costs.Select(c => { string key = CostKey(c); return key == null ? null : key + "=" + c.Amount.ToString(CultureInfo.InvariantCulture); }).Where(s => s != null)),
                    Tools = string.Join(";", x.b.Tools.Select(CostKey).Where(k => k != null)),
                    Recipes = Protocol.CraftRecipe.Format(PlayerRecipes(x.def.Id).Select(CraftView))
                }).ToList();

        /// <summary>A cost/tool token: the authored key when present; otherwise the first catalog key the selector matches. Null when nothing matches.</summary>
        private string CostKey(ResourceSelector selector)
            => selector.Key.Length > 0 ? selector.Key : catalog.Resources.Keys.FirstOrDefault(k => catalog.Matches(selector, k));

        private void RefreshPlayerSiteTerritories()
        {
            // Territory views are built only when some unfinished site could change owner.
            // Completed sites keep their owner.
            if (!playerSites.Any(b => !b.Record.Completed)) return;
            // Territory can change over time; an unfinished site must never keep a stale settlement owner.
            var views = settlements.Select(TerritoryView).ToList();
            foreach (Building b in playerSites.Where(b => !b.Record.Completed))
                b.Record.SettlementId = Protocol.SettlementTerritory.Owner(views, b.Record.Position)?.Id ?? Guid.Empty;
        }
        /// <summary>Removes a building; residents living there lose their home and tasks aimed at it fail.</summary>
        public bool RemoveBuilding(Guid id, out string worksiteId)
        {
            worksiteId = ""; if (!buildingById.TryGetValue(id, out Building building)) return false;
            worksiteId = building.Record.WorksiteId; buildingById.Remove(id);
            // A player site with no owning settlement skips this step. Removing it from
            // playerSites does nothing for settlement buildings.
            if (settlementById.TryGetValue(building.Record.SettlementId, out Settlement settlement)) settlement.Buildings.Remove(building);
            playerSites.Remove(building);
            foreach (Resident resident in residentById.Values.ToList())
            {
                bool lostHome = resident.Record.HomeId == id; if (lostHome) { resident.Record.HomeId = Guid.Empty; resident.Sleeping = false; resident.Goal = ""; resident.Activity = "idle"; }
                // Losing a home also fails a sleep task, even one aimed at another building.
                if (resident.Task != null && (resident.Task.SiteId == id || (lostHome && resident.Task.Kind == "sleep")))
                {
                    resident.Task.FailReason = "building_removed";
                    resident.Task.Current = null; FinishTask(resident, resident.Task);
                }
            }
            homesDirty = true; Dirty = true; return true;
        }


        private void AddResident(Settlement s, ResidentRecord record)
        {
            // Records without simulation state get a fresh one. Both clocks are reset to now, so a
            // loaded resident decides at once instead of catching up.
            record.SimulationState ??= new ResidentSimulationState();
            record.SimulationState.LastTierUpdateHours = Hours;
            record.SimulationState.NextDecisionTimeHours = Hours;
            var resident = new Resident { Record = record, Settlement = s, LastCommand = record.SimulationState.LastCommandId,
                LastStatus = record.SimulationState.LastCommandStatus, LastReason = record.SimulationState.LastCommandReason,
                Goal = record.SimulationState.Goal };
            residentById[record.Id] = resident;
            // A resident without a settlement is kept as independent.
            if (s != null) s.Residents.Add(resident);
            else independents.Add(resident);
            if (tierAssignmentsInitialized) RefreshSimulationTier(resident);
            SchedulerTrack(resident);
        }

        private static bool IsPersistedTask(string kind)
            => ActionRegistry.TryGet(kind, out ActionDescriptor d) && d.Scope == ActionScope.Resident && d.Durable;
    }
}
