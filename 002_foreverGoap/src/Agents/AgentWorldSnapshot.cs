using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Goap.Agents
{
    /// <summary>
    /// The persisted world: records of every settlement, building and resident, the durable state
    /// of in-progress resident actions, command receipts, pending world commands, recent migration
    /// arrivals and the resident scheduler. Serialised with Json.NET.
    /// </summary>
    public sealed class AgentWorldSnapshot
    {
        public long SnapshotRevision;
        public double SavedHours;
        public List<SettlementRecord> Settlements = new List<SettlementRecord>();
        public List<BuildingRecord> Buildings = new List<BuildingRecord>();
        public List<ResidentRecord> Residents = new List<ResidentRecord>();
        public List<ResidentActionStateRecord> ActionStates = new List<ResidentActionStateRecord>();
        public List<WorldCommandReceipt> CommandReceipts = new List<WorldCommandReceipt>();
        public List<PendingWorldAction> PendingWorldActions = new List<PendingWorldAction>();
        public List<MigrationArrivalRecord> MigrationArrivals = new List<MigrationArrivalRecord>();
        public SimulationEventQueueSnapshot? Scheduler;
    }

    /// <summary>
    /// The durable phase of one resident's in-progress action, keyed by its command id. Payload is
    /// the resident's simulation state as JSON.
    /// </summary>
    public sealed class ResidentActionStateRecord
    {
        public int FormatVersion = ResidentSimulationState.CurrentFormatVersion;
        public Guid Id, ResidentId, CommandId;
        public long Revision;
        public string IntentKind = "", IntentTarget = "", UnitKey = "", Phase = "", Payload = "";
        public double SimulationTimeHours;

        public ResidentActionStateRecord Copy() => (ResidentActionStateRecord)MemberwiseClone();

        /// <summary>Versions 1 and 2 of the resident simulation state are readable.</summary>
        public static bool IsSupportedFormatVersion(int version) => version == 1 || version == 2;

        /// <summary>
        /// The saved payload belongs to this record: same command, revision, intent and phase.
        /// </summary>
        public bool IsCompatibleWith(ResidentSimulationState saved) =>
            IsSupportedFormatVersion(saved.FormatVersion)
            && saved.ActiveCommandId == CommandId && saved.StateVersion == Revision
            && saved.TaskKind == IntentKind && saved.TaskTarget == IntentTarget
            && saved.UnitKey == UnitKey && saved.CurrentAction == Phase;
    }

    /// <summary>
    /// The action payload last serialised for a checkpoint state object, so the journal can write
    /// it again without serialising the state a second time. It lives on the state itself.
    /// </summary>
    internal static class CheckpointActionPayloadCache
    {
        public static void Remember(ResidentSimulationState state, string payload) =>
            state.SerializedCheckpointPayload = payload;

        public static bool TryGetValue(ResidentSimulationState state, out string payload)
        {
            payload = state.SerializedCheckpointPayload!;
            return payload != null;
        }
    }

    public interface ISettlementStore
    {
        string Description { get; }
        AgentWorldSnapshot Load();
        void Save(AgentWorldSnapshot snapshot);
    }

    /// <summary>A store that checks a journal snapshot before it is replayed into it.</summary>
    public interface ISettlementRecoveryPreparation
    {
        void PrepareRecovery(AgentWorldSnapshot snapshot);
    }

    /// <summary>
    /// Durable command receipts that left the world snapshot. A replayed command whose receipt was
    /// archived is answered from here.
    /// </summary>
    public interface IWorldCommandReceiptArchive
    {
        bool IsAvailable { get; }
        /// <summary>Changes whenever the set of confirmed receipts may have changed.</summary>
        long ConfirmationVersion { get; }
        bool Contains(Guid commandId);
        /// <summary>The receipt is stored durably with exactly this terminal content.</summary>
        bool IsConfirmedTerminal(WorldCommandReceipt? receipt);
        Task<WorldCommandReceipt> LoadAsync(Guid commandId, CancellationToken ct);
    }

    public interface IWorldCommandReceiptArchiveProvider
    {
        IWorldCommandReceiptArchive ReceiptArchive { get; }
    }

    /// <summary>Deep copies of snapshots and records, and the text encodings the stores use.</summary>
    public static class AgentWorldSnapshots
    {
        public static AgentWorldSnapshot Clone(AgentWorldSnapshot s) => new AgentWorldSnapshot
        {
            SnapshotRevision = s.SnapshotRevision,
            SavedHours = s.SavedHours,
            Settlements = s.Settlements.Select(CloneSettlement).ToList(),
            Buildings = s.Buildings.Select(CloneBuilding).ToList(),
            Residents = s.Residents.Select(CloneResident).ToList(),
            ActionStates = s.ActionStates.Select(a => a.Copy()).ToList(),
            CommandReceipts = s.CommandReceipts.Select(r => r.Copy()).ToList(),
            PendingWorldActions = s.PendingWorldActions.Select(p => p.Copy()).ToList(),
            MigrationArrivals = s.MigrationArrivals.Select(m => m.Copy()).ToList(),
            Scheduler = s.Scheduler?.Clone()
        };

        public static SettlementRecord CloneSettlement(SettlementRecord r) => new SettlementRecord
        {
            Id = r.Id, Name = r.Name, Center = r.Center, FoundedHours = r.FoundedHours, StrategyId = r.StrategyId,
            ColorRgba = r.ColorRgba, LastGrowthHours = r.LastGrowthHours, BootstrapSpawned = r.BootstrapSpawned,
            AffiliatedSettlementId = r.AffiliatedSettlementId, Stock = Counts(r.Stock), Orders = Counts(r.Orders),
            Treasury = r.Treasury, ArchetypeId = r.ArchetypeId, CityWorksiteId = r.CityWorksiteId, Culture = r.Culture,
            StockQuality = Counts(r.StockQuality), Conflicts = Counts(r.Conflicts), TradeTies = Counts(r.TradeTies)
        };

        public static BuildingRecord CloneBuilding(BuildingRecord r) => new BuildingRecord
        {
            Id = r.Id, SettlementId = r.SettlementId, WorksiteId = r.WorksiteId, Position = r.Position, Yaw = r.Yaw,
            Completed = r.Completed, Delivered = (int[])r.Delivered.Clone(), Revision = r.Revision,
            OwnerPlayer = r.OwnerPlayer, Coins = r.Coins,
            Modifiers = new Dictionary<string, double>(r.Modifiers, StringComparer.OrdinalIgnoreCase),
            Ledger = Counts(r.Ledger), LedgerQuality = Counts(r.LedgerQuality)
        };

        public static ResidentRecord CloneResident(ResidentRecord r) => new ResidentRecord
        {
            Id = r.Id, SettlementId = r.SettlementId, Name = r.Name, Gender = r.Gender, Position = r.Position,
            Hunger = r.Hunger, Energy = r.Energy, Social = r.Social, JobId = r.JobId, CarryKey = r.CarryKey,
            CarryAmount = r.CarryAmount, CarryQuality = r.CarryQuality, HomeId = r.HomeId, PartnerId = r.PartnerId,
            BornHours = r.BornHours, Coins = r.Coins, Travel = r.Travel?.Copy(), SimulationState = r.SimulationState.Copy()
        };

        static Dictionary<string, int> Counts(Dictionary<string, int> source) =>
            new Dictionary<string, int>(source, StringComparer.OrdinalIgnoreCase);

        /// <summary>"key=value;key=value" with keys in ordinal order, so equal maps give equal text.</summary>
        public static string EncodeCounts(IReadOnlyDictionary<string, int> counts) =>
            Encode(counts, v => v.ToString(CultureInfo.InvariantCulture));

        /// <summary>Null or empty text gives an empty map; an entry without an integer value is skipped.</summary>
        public static Dictionary<string, int> DecodeCounts(string? text) =>
            Decode(text, (string v, out int value) => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out value));

        public static string EncodeModifiers(IReadOnlyDictionary<string, double> modifiers) =>
            Encode(modifiers, v => v.ToString("R", CultureInfo.InvariantCulture));

        public static Dictionary<string, double> DecodeModifiers(string? text) =>
            Decode(text, (string v, out double value) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out value));

        /// <summary>Conflicts and trade ties as two count lists joined by '|'.</summary>
        public static string EncodeRelations(IReadOnlyDictionary<string, int> conflicts, IReadOnlyDictionary<string, int> ties) =>
            EncodeCounts(conflicts) + "|" + EncodeCounts(ties);

        public static (Dictionary<string, int> Conflicts, Dictionary<string, int> Ties) DecodeRelations(string? text)
        {
            int split = (text ?? "").IndexOf('|');
            return split < 0 ? (DecodeCounts(text), DecodeCounts(null))
                : (DecodeCounts(text![..split]), DecodeCounts(text[(split + 1)..]));
        }

        delegate bool TryParse<T>(string text, out T value);

        static string Encode<T>(IReadOnlyDictionary<string, T> map, Func<T, string> format) =>
            string.Join(";", map.OrderBy(e => e.Key, StringComparer.Ordinal).Select(e => e.Key + "=" + format(e.Value)));

        static Dictionary<string, T> Decode<T>(string? text, TryParse<T> parse)
        {
            var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq > 0 && parse(entry[(eq + 1)..], out T value)) result[entry[..eq]] = value;
            }
            return result;
        }
    }
}
