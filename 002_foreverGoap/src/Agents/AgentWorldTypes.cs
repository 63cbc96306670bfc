/*
 * Plain data types for the agent world: market summaries and trade reservations, tunable world
 * options, snapshot views of residents and settlements, a name generator, and the intent kind
 * strings the simulator accepts. Most types are public fields with non-null defaults and no
 * behaviour, so callers fill and read them directly. Only NameGenerator and IntentKinds carry
 * logic; both are static and hold nothing but readonly tables and constants.
 */
using System;
using System.Collections.Generic;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    /// <summary>
    /// Read-only summary of one player's building in one settlement, carried in a
    /// scope response (spec §13.2). Names and positions only; no HP, no occupants.
    /// </summary>
    public sealed class MarketSummary
    {
        public Guid Id;
        public Guid BuildingId;
        public string SettlementName = "";
        public Vec3 Position;
        public double Distance;
        public string OwnerPlayer = "";
        public bool Open;
        public int Till;
        /// <summary>
        /// Stock and both price tables use case-insensitive ordinal keys, so "Wood" and "wood"
        /// reach the same entry; a new summary starts with all three empty rather than null.
        /// </summary>
        public Dictionary<string, int> Stock = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> BuyPrices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> SellPrices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A server-authored claim on one player offer or one player request (spec §6B.3).
    /// </summary>
    public sealed class PlayerTradeReservation
    {
        public Guid Id;
        public string Player = "";
        public Guid MarketId;
        public PlayerTradeKind Kind;
        public string Key = "";
        /// <summary>
        /// Give and Take use the same case-insensitive keys as the market tables.
        /// </summary>
        public Dictionary<string, int> Give = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> Take = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public int Coins;
        public int Amount;
        public int Quality;
    }

    /// <summary>
    /// Tunable world settings with defaults; the class checks no ranges, so zero or negative values
    /// pass through exactly as set.
    /// </summary>
    public sealed class AgentWorldOptions
    {
        /// <summary>
        /// Whether the server's simulation loop is permitted to transition residents
        /// between full, reduced and abstract tiers.
        /// </summary>
        public const bool ServerSimulationTiersDefault = true;

        public int MaxSettlements = 12;
        public int MaxPioneerSettlements = 12;
        public int PopulationCap = 40;
        public int ResidentsPerExtraWorker = 10;
        public double BuildingScale = 5;
        public double SettlementSpacing = 350;
        public double SettlementRadius = 90;
        public double GatherRadius = 260;
        public TerritoryParameters Territory = new TerritoryParameters();
        public double[] GatherSearchExpansion = new[] { 2.5, 6.0 };
        public double WalkSpeed = 1.4;
        /// <summary>
        /// Rates are fractions per hour: hunger changes by 1.0 over 14 hours, and energy changes by
        /// 1.0 over 16 awake hours or over 7 sleeping hours.
        /// </summary>
        public double HungerPerHour = 1.0 / 14.0;
        public double EnergyPerAwakeHour = 1.0 / 16.0;
        public double EnergyPerSleepHour = 1.0 / 7.0;
        public double SocialPerHour = 0.1;
        public float FoodSatiety = 0.5f;
        public double ChildDays = 2;
        public int HouseCapacity = 2;
        public double PartnerChance = 0.5;
        public double MaxTickHours = 1.0;
        /// <summary>
        /// Copied from ServerSimulationTiersDefault; because that is a const, its value is baked
        /// into callers when they are compiled.
        /// </summary>
        public bool SimulationTiersEnabled = ServerSimulationTiersDefault;
        public double FullSimulationRadius = 500;
        public double ReducedSimulationRadius = 2500;
        public double SimulationTierHysteresisMeters = 50;
        /// <summary>
        /// The reduced tier's interval is 1/50 hour, or 1.2 minutes; the abstract tier's interval
        /// is 0.1 hour, or 6 minutes.
        /// </summary>
        public double ReducedSimulationIntervalHours = 1.0 / 50.0;
        public double AbstractSimulationIntervalHours = 0.1;
        public int Seed = 1337;
    }

    public sealed class ResidentView
    {
        public Guid Id;
        public Guid SettlementId;
        public string Name = "";
        public Gender Gender;
        public Vec3 Position;
        public bool IsChild;
        public bool Sleeping;
        public float Hunger;
        public float Energy;
        public string JobId = "";
        public string Activity = "";
        public string Goal = "";
        public string Carry = "";
        public string Task = "";
        public string TaskTarget = "";
        public string WorksiteId = "";
        /// <summary>
        /// Starts at -1 rather than 0, so a fresh view differs from a step at zero progress.
        /// </summary>
        public float StepProgress = -1f;
        public bool HasHome;
        public bool HasPartner;
        public Guid PartnerId;
        public string PartnerName = "";
        public float AgeDays;
        public float EquivalentAgeYears;
    }

    public sealed class AgentWorldView
    {
        public long Version;
        public long SampledAtTimestamp;
        public double Hours;
        public List<SettlementView> Settlements = new List<SettlementView>();
        public List<BuildingView> Buildings = new List<BuildingView>();
        public List<ResidentView> Residents = new List<ResidentView>();
        public List<SettlementStatus> SettlementStatus = new List<SettlementStatus>();
    }

    public static class NameGenerator
    {
        /// <summary>
        /// Twenty-two starts are shared by people and towns. With seven endings per gender, that
        /// gives 154 possible names for each gender; eight town endings give 176 town names.
        /// </summary>
        private static readonly string[] Starts = { "Al", "Ber", "Cor", "Dal", "El", "Fen", "Gar", "Hal", "Ir", "Jor", "Kel", "Lin", "Mar", "Nor", "Os", "Per", "Ran", "Sel", "Tor", "Ul", "Ver", "Wen" };
        private static readonly string[] FemaleEnds = { "a", "ina", "ella", "wen", "ria", "ys", "eth" };
        private static readonly string[] MaleEnds = { "o", "an", "ric", "mund", "bert", "win", "ald" };
        private static readonly string[] TownEnds = { "heim", "dorf", "furt", "brück", "stadt", "hausen", "tal", "wald" };

        /// <summary>
        /// Draws the start first and the ending second, so the same generator state and gender
        /// always yield the same name.
        /// </summary>
        public static string Person(Random random, Gender gender)
        {
            var ends = gender == Gender.Female ? FemaleEnds : MaleEnds;
            return Starts[random.Next(Starts.Length)] + ends[random.Next(ends.Length)];
        }

        /// <summary>
        /// Seeds a new Random from the first four bytes of the id, so a given id and gender always
        /// map to the same name, and ids sharing those bytes share a name.
        /// </summary>
        public static string Person(Guid id, Gender gender) => Person(new Random(BitConverter.ToInt32(id.ToByteArray(), 0)), gender);

        /// <summary>
        /// Consumes two draws from random, the start first and then the ending.
        /// </summary>
        public static string Town(Random random) => Starts[random.Next(Starts.Length)] + TownEnds[random.Next(TownEnds.Length)].ToLowerInvariant();
    }

    /// <summary>Kinds the incremental simulator understands.</summary>
    public static class IntentKinds
    {
        /// <summary>
        /// The 22 kinds fall into three disjoint groups: world kinds here, town kinds next and
        /// resident kinds last.
        /// </summary>
        public const string FoundSettlement = "found_settlement";
        public const string Migrate = "migrate";
        public const string Pioneer = "pioneer";

        public const string SpawnResident = "spawn_resident";
        public const string AssignJob = "assign_job";
        public const string ReleaseJob = "release_job";
        public const string PlaceBuilding = "place_building";
        public const string SetOrder = "set_order";
        public const string Reproduce = "reproduce";
        public const string Upgrade = "upgrade";

        public const string Eat = "eat";
        public const string Withdraw = "withdraw";
        public const string Gather = "gather";
        public const string Deposit = "deposit";
        public const string Produce = "produce";
        public const string Construct = "construct";
        public const string Sleep = "sleep";
        public const string Socialize = "socialize";
        public const string Wander = "wander";
        public const string AttendMarket = "attend_market";
        public const string Trade = "trade";
        public const string Travel = "travel";

        /// <summary>Any food item (spec §6.6).</summary>
        public const string AnyFood = "food";

        /// <summary>
        /// Matching uses ordinal, case-sensitive equality, so "Eat" and AnyFood are not supported,
        /// and a null kind returns false.
        /// </summary>
        public static bool IsSupported(string kind) =>
            IsWorldKind(kind) || IsTownKind(kind) || IsResidentKind(kind);

        public static bool IsWorldKind(string kind) =>
            kind == FoundSettlement || kind == Migrate || kind == Pioneer;

        public static bool IsTownKind(string kind) =>
            kind == SpawnResident
            || kind == AssignJob
            || kind == ReleaseJob
            || kind == PlaceBuilding
            || kind == SetOrder
            || kind == Reproduce
            || kind == Upgrade;

        public static bool IsResidentKind(string kind) =>
            kind == Eat
            || kind == Withdraw
            || kind == Gather
            || kind == Deposit
            || kind == Produce
            || kind == Construct
            || kind == Sleep
            || kind == Socialize
            || kind == Wander
            || kind == AttendMarket
            || kind == Trade
            || kind == Travel;
    }
}
