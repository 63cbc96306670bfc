/*
 * Holds the agent world's in-memory model and turns it into facts and views. Settlements own
 * buildings and residents, and a resident's TaskRun walks a sequence of Step objects.
 * SettlementFact copies one settlement's state, with its allied and hostile neighbours and
 * unfinished player sites, into the input the settlement evaluator reads. BuildView builds a
 * versioned view of the whole world on each call, reusing TerritoryView, BuildingDetail and
 * SettlementFact. TerritoryOwner uses the same territory views to find which settlement claims a
 * point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        private sealed class CheckpointOwner { internal TaskRun Task; internal ResidentSimulationState State; }
        /// <summary>
        /// Scheduling entry for one resident event. The string fields start empty rather than null,
        /// and ActivatedTick starts at -1.
        /// </summary>
        private sealed class SchedulerSlot
        {
            public Guid ResidentId;
            public double DiscontinuityAt;
            public long ChangeVersion;
            public Settlement Region;
            public string EventId = "";
            public SimulationEventContext Context;
            public SimulationEventSnapshot ExportSource;
            public SimulationEventSnapshot CheckpointExport;
            public SimulationEventSnapshot DeferredCheckpoint;
            public long ActivatedTick = -1;
            public string OwnerId = "";
        }
        /// <summary>
        /// Treats either a settlement or a single building site as one market. When Settlement is
        /// set it wins, and Stock, Quality and Till map to the settlement record's Stock,
        /// StockQuality and Treasury. Otherwise the site's Ledger, LedgerQuality and Coins are
        /// used. The `!` only silences the compiler, so a venue with neither set throws
        /// NullReferenceException on access.
        /// </summary>
        private sealed class MarketVenue
        {
            public Settlement? Settlement;
            public Building? Site;
            public Guid Id => Settlement?.Record.Id ?? Site!.Record.Id;
            public Dictionary<string, int> Stock => Settlement?.Record.Stock ?? Site!.Record.Ledger;
            public Dictionary<string, int> Quality => Settlement?.Record.StockQuality ?? Site!.Record.LedgerQuality;
            /// <summary>
            /// The setter writes back to whichever record backs the getter, so the coins land where
            /// they were read.
            /// </summary>
            public int Till { get => Settlement?.Record.Treasury ?? Site!.Record.Coins; set { if (Settlement != null) Settlement.Record.Treasury = value; else Site!.Record.Coins = value; } }
            /// <summary>
            /// Settlement markets report an empty owner, and only site markets carry a player
            /// owner.
            /// </summary>
            public string OwnerPlayer => Settlement != null ? "" : Site!.Record.OwnerPlayer;
        }
        internal sealed class Settlement
        {
            public SettlementRecord Record = new SettlementRecord();
            public StrategyDef Strategy = new StrategyDef();
            public readonly List<Building> Buildings = new List<Building>();
            public readonly List<Resident> Residents = new List<Resident>();
            public string Goal = "";
            public bool PlacementPending;
            public SettlementRecord CheckpointRecord;
        }
        internal sealed class Building
        {
            public BuildingRecord Record = new BuildingRecord();
            public WorksiteDef Def = new WorksiteDef();
            public BuildingRecord CheckpointRecord;
            public BlueprintDef Blueprint;
            public double Radius;
            /// <summary>
            /// A completed building reads 1 and one without a blueprint reads 0. Otherwise
            /// delivered units are divided by the blueprint total, with Math.Max guarding a zero
            /// total. Example: Delivered [3,2] with TotalUnits 10 gives 0.5.
            /// </summary>
            public float Progress => Record.Completed ? 1 : Blueprint == null ? 0 :
                (float)Record.Delivered.Sum() / Math.Max(1, Blueprint.TotalUnits);
        }
        internal sealed class Resident
        {
            public ResidentRecord Record = new ResidentRecord();
            public Settlement Settlement;
            public TaskRun? Task;
            public string Activity = "idle", Goal = "", LastReason = "";
            public bool Sleeping;
            public Guid LastCommand;
            public CommandStatus LastStatus;
            public ResidentRecord CheckpointRecord;
            public ResidentSimulationState CheckpointActionState;
            public ResidentActionStateRecord CheckpointAction;
            public Conversation? Conversation;
            public readonly HashSet<Resident> SocialApproaches = new HashSet<Resident>();
            public Vec3 TierCheckPosition;
        }
        /// <summary>
        /// Marker base for the units a TaskRun's Routine yields.
        /// </summary>
        internal abstract class Step { }
        internal sealed class Conversation
        {
            public Guid Id = Guid.NewGuid();
            public readonly HashSet<Resident> Participants = new HashSet<Resident>();
        }
        /// <summary>
        /// Movement toward Target counts as arrived within Tolerance, which defaults to 1.5.
        /// </summary>
        internal sealed class MoveStep : Step
        {
            public Vec3 Target;
            public double Tolerance = 1.5;
            public List<Vec3>? Path;
            public int Index;
            public bool Requested;
            public long RequestedMs;
            public double StalledSeconds;
            public bool RequirePath;
        }
        /// <summary>
        /// Seconds counts down from Total, which is why BuildView reports progress as 1 -
        /// Seconds/Total.
        /// </summary>
        internal sealed class WorkStep : Step { public double Seconds, Total; public string Activity = ""; }
        internal sealed class AwaitStep : Step { public bool Done; public long DeadlineMs; }
        /// <summary>
        /// Condition defaults to a delegate that returns true.
        /// </summary>
        internal sealed class UntilStep : Step { public Func<bool> Condition = () => true; public string Activity = ""; }
        internal sealed class CheckpointStep : Step { }
        /// <summary>
        /// Routine defaults to an empty enumerator, so a run built without a routine yields no
        /// steps.
        /// </summary>
        internal sealed class TaskRun
        {
            public Guid CommandId;
            public Vec3? MovementTarget;
            public string UnitKey = "", Kind = "", Target = "";
            public Guid SiteId;
            public IEnumerator<Step> Routine = Enumerable.Empty<Step>().GetEnumerator();
            public Step? Current;
            public bool Abort;
            public ResourceNode? Node;
            public string? ReservedNode;
            public int Yield;
            public string FailReason = "";
            public Resident? SocialTarget;
            public bool Finalizing;
        }
        /// <summary>
        /// LastGrowthHours uses double.MinValue to mean "never", and the fact replaces it with
        /// -1e6. Stock and Orders are copied into new case-insensitive dictionaries, so changes to
        /// the fact do not reach the record.
        /// </summary>
        private SettlementFact SettlementFact(Settlement s)
        {
            var fact = new SettlementFact
            {
                Id = s.Record.Id, Name = s.Record.Name, StrategyId = s.Record.StrategyId,
                CityWorksiteId = s.Record.CityWorksiteId,
                Center = s.Record.Center, LocalHour = adapter.LocalHour(s.Record.Center),
                FoundedHours = s.Record.FoundedHours,
                LastGrowthHours = s.Record.LastGrowthHours == double.MinValue ? -1e6 : s.Record.LastGrowthHours,
                BootstrapSpawned = s.Record.BootstrapSpawned, ArchetypeId = s.Record.ArchetypeId, Culture = s.Record.Culture, AffiliatedSettlementId = s.Record.AffiliatedSettlementId,
                Treasury = s.Record.Treasury,
                Stock = new Dictionary<string, int>(s.Record.Stock, StringComparer.OrdinalIgnoreCase),
                Orders = new Dictionary<string, int>(s.Record.Orders, StringComparer.OrdinalIgnoreCase)
            };
            // Skips this settlement and any settlement without a market. Because of the else-if, a
            // settlement that is both allied and hostile is listed only as an ally.
            foreach (var c in settlements)
            {
                if (c == s || MarketOf(c) == null) continue;
                if (Allied(s.Record.Id, c.Record.Id)) fact.Allies.Add(c.Record.Id);
                else if (Hostile(s.Record.Id, c.Record.Id)) fact.Hostile.Add(c.Record.Id);
            }
            // Completed buildings get an empty Delivered list, and unfinished ones get a copy of
            // their delivery counts.
            foreach (var b in s.Buildings) fact.Buildings.Add(new BuildingFact
            {
                Id = b.Record.Id, WorksiteId = b.Record.WorksiteId,
                Completed = b.Record.Completed, Progress = b.Progress,
                Position = b.Record.Position,
                Delivered = b.Record.Completed ? new List<int>() : b.Record.Delivered.ToList(),
                Modifiers = b.Record.Modifiers.Keys.ToList()
            });
            // IsAdolescent means a child that CanWork accepts. Busy is true while a task runs or
            // any social approach is pending.
            foreach (var r in s.Residents) fact.Residents.Add(new ResidentSummary
            {
                Id = r.Record.Id, JobId = r.Record.JobId, Gender = r.Record.Gender, PartnerId = r.Record.PartnerId, HomeId = r.Record.HomeId, Sleeping = r.Sleeping, Hunger = r.Record.Hunger,
                AgeDays = (float)AgeDays(r), IsChild = IsChild(r), IsAdolescent = IsChild(r) && CanWork(r), Position = r.Record.Position, Energy = r.Record.Energy, Social = r.Record.Social,
                CarryAmount = r.Record.CarryAmount, Busy = r.Task is not null || r.SocialApproaches.Count > 0,
                Task = r.Task?.Kind ?? "", SiteId = r.Task?.SiteId ?? Guid.Empty, Conversing = r.Conversation != null
            });
            // Only unfinished player sites tied to this settlement are listed.
            foreach (var b in playerSites)
            {
                if (b.Record.Completed || b.Record.SettlementId != s.Record.Id) continue;
                fact.PlayerSites.Add(new BuildingFact
                {
                    Id = b.Record.Id, WorksiteId = b.Record.WorksiteId,
                    Progress = b.Progress, Position = b.Record.Position,
                    Delivered = b.Record.Delivered.ToList()
                });
            }
            return fact;
        }
        /// <summary>
        /// Territory radius comes from the resident count, and strength comes from that radius, so
        /// both grow or shrink with population.
        /// </summary>
        private SettlementView TerritoryView(Settlement s) => new SettlementView
        {
            Id = s.Record.Id, Name = s.Record.Name, StrategyId = s.Record.StrategyId, Center = s.Record.Center, ColorRgba = s.Record.ColorRgba,
            Residents = s.Residents.Count,
            TerritoryRadius = (float)SettlementTerritory.Radius(
                options.Territory, s.Residents.Count),
            TerritoryStrength = (float)SettlementTerritory.Strength(options.Territory,
                SettlementTerritory.Radius(options.Territory, s.Residents.Count))
        };

        /// <summary>
        /// Rebuilds views for every settlement on each call. It returns null when
        /// SettlementTerritory.Owner finds no claimant.
        /// </summary>
        public Guid? TerritoryOwner(Vec3 position) =>
            SettlementTerritory.Owner(settlements.Select(TerritoryView).ToList(), position)?.Id;

        /// <summary>
        /// viewVersion is pre-incremented, so each view carries a larger version than the previous
        /// one. SampledAtTimestamp is in Stopwatch ticks.
        /// </summary>
        public AgentWorldView BuildView()
        {
            var view = new AgentWorldView
            {
                Version = ++viewVersion, Hours = Hours, SampledAtTimestamp = Stopwatch.GetTimestamp()
            };
            foreach (var s in settlements)
            {
                view.Settlements.Add(TerritoryView(s));
                // Settlement buildings are scaled by options.BuildingScale, while player sites
                // below use Scale(b.Def).
                foreach (var b in s.Buildings) view.Buildings.Add(new BuildingView
                {
                    Id = b.Record.Id, SettlementId = s.Record.Id, WorksiteId = b.Record.WorksiteId,
                    Position = b.Record.Position, Up=b.Record.Position.Normalized(), Yaw = b.Record.Yaw,
                    Size = new Vec3(b.Def.ScaleX, b.Def.ScaleY, b.Def.ScaleZ) * options.BuildingScale,
                    ColorRgba = b.Def.ColorRgba, Progress = b.Progress, Completed = b.Record.Completed, Detail = BuildingDetail(s,b)
                });
                // Needs runs a fresh SettlementEvaluator over a new SettlementFact for each
                // settlement on every view. It joins the ids of the active needs with commas.
                view.SettlementStatus.Add(new SettlementStatus
                {
                    Name = s.Record.Name, StrategyId = s.Record.StrategyId, Residents = s.Residents.Count,
                    Buildings = s.Buildings.Count(b => b.Record.Completed),
                    UnderConstruction = s.Buildings.Count(b => !b.Record.Completed), Stock = AgentWorldSnapshots.EncodeCounts(s.Record.Stock),
                    Goal = s.Goal,
                    Needs = string.Join(",", new SettlementEvaluator(catalog, SettlementFact(s),
                        options.ResidentsPerExtraWorker).ActiveNeeds().Select(n => n.Item1.Id))
                });
            }
            // Player sites get detail without a settlement, so apart from construction their
            // Detail is empty.
            foreach (var b in playerSites) view.Buildings.Add(new BuildingView
            {
                Id = b.Record.Id, SettlementId = b.Record.SettlementId, WorksiteId = b.Record.WorksiteId,
                Position = b.Record.Position, Up=b.Record.Position.Normalized(), Yaw = b.Record.Yaw,
                Size = new Vec3(b.Def.ScaleX, b.Def.ScaleY, b.Def.ScaleZ) * Scale(b.Def),
                ColorRgba = b.Def.ColorRgba, Progress = b.Progress, Completed = b.Record.Completed,
                Detail = BuildingDetail(null, b), OwnerPlayer = b.Record.OwnerPlayer
            });
            // StepProgress is -1 unless the current step is a WorkStep with positive Total.
            // EquivalentAgeYears maps ChildDays to 18 years. Example: ChildDays 6 and AgeDays 3
            // give 9.
            foreach (var r in residentById.Values) view.Residents.Add(new ResidentView
            {
                Id = r.Record.Id, SettlementId = r.Record.SettlementId, Name = r.Record.Name,
                JobId = r.Record.JobId, Gender = r.Record.Gender, Position = r.Record.Position,
                Activity = r.Activity, Goal = r.Goal, IsChild = IsChild(r), Sleeping = r.Sleeping,
                Hunger = r.Record.Hunger, Energy = r.Record.Energy, Carry = r.Record.CarryAmount > 0
                    ? r.Record.CarryKey + " x" + r.Record.CarryAmount : "",
                Task = r.Task?.Kind ?? "", TaskTarget = r.Task?.Target ?? "",
                WorksiteId = r.Task != null && buildingById.TryGetValue(r.Task.SiteId, out var worked) ? worked.Record.WorksiteId : "",
                StepProgress = r.Task?.Current is WorkStep w && w.Total > 0 ? (float)(1 - w.Seconds / w.Total) : -1f,
                HasHome = r.Record.HomeId != Guid.Empty, HasPartner = r.Record.PartnerId != Guid.Empty,
                PartnerId = r.Record.PartnerId,
                PartnerName = residentById.TryGetValue(r.Record.PartnerId, out var partner) ? partner.Record.Name : "",
                AgeDays = (float)AgeDays(r), EquivalentAgeYears = (float)(AgeDays(r) * 18.0 / options.ChildDays)
            });
            return view;
        }
        /// <summary>
        /// The first match wins: construction progress for an unfinished building with a blueprint,
        /// then empty when there is no settlement, then the count of residents homed here, then the
        /// top stock for storage, else empty.
        /// </summary>
        internal static string BuildingDetail(Settlement? s, Building b)
        {
            if (!b.Record.Completed && b.Blueprint != null)
            {
                var parts = new List<string>();
                for (int k = 0; k < b.Blueprint.Costs.Count; k++)
                {
                    var need = b.Blueprint.Costs[k];
                    // Cost entries beyond the length of Delivered count as 0 delivered.
                    int got = k < b.Record.Delivered.Length ? b.Record.Delivered[k] : 0;
                    // A cost with no key is labelled by its tags joined with "/". Example output:
                    // "construction:wood=3/10;stone/brick=0/4".
                    string label = need.Key.Length > 0 ? need.Key : string.Join("/", need.Tags);
                    parts.Add(label + "=" + got.ToString(CultureInfo.InvariantCulture) + "/" + need.Amount.ToString(CultureInfo.InvariantCulture));
                }
                return "construction:" + string.Join(";", parts);
            }
            if (s == null) return "";
            int residents = s.Residents.Count(r => r.Record.HomeId == b.Record.Id);
            if (residents > 0) return "residents:" + residents.ToString(CultureInfo.InvariantCulture);
            // Lists at most the four largest positive stock entries, largest first, as
            // "storage:key=n;...".
            if (b.Def.IsStorage)
                return "storage:" + string.Join(";", s.Record.Stock.Where(e => e.Value > 0).OrderByDescending(e => e.Value).Take(4)
                    .Select(e => e.Key + "=" + e.Value.ToString(CultureInfo.InvariantCulture)));
            return "";
        }

        /// <summary>
        /// Keeps only arrival hours less than 24 hours before the current Hours. With Hours at 100,
        /// an arrival at 80 stays and one at 70 is dropped. Hours later than the current time also
        /// pass, because their difference is negative.
        /// </summary>
        private MigrationArrivalRecord ToMigrationArrival(KeyValuePair<Guid,List<double>> x)=>new MigrationArrivalRecord{SettlementId=x.Key,Hours=x.Value.Where(hour=>Hours-hour<24).ToList()};
    }
}
