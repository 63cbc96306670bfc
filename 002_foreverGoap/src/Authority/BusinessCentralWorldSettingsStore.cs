/*
 * Maps the singleton world settings row, keyed 'DEFAULT', between Business Central JSON and
 * WorldSettingsRecord, and drives its read, first-create, wipe and clock-checkpoint operations.
 * FromJson accepts rows with missing fields and fills in zeros, so MobSettingsAvailable records
 * whether all six mob fields were present, and ValidateMobSettings turns absent or out-of-range
 * mob values into an exception. WipeAsync and LoadOrCreateAsync both end by parsing a returned
 * row, so callers always get the server's current generation and clock fields.
 * ReadLegacyClockHoursAsync reads an older per-seed time row and tells a missing row apart from a
 * stored value that is invalid.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    /// <summary>Singleton world topology. BC wipe increments a durable generation so the
    /// game-service spawn ledger is cleared only once after a topology change.</summary>
    public sealed class WorldSettingsRecord
    {
        public const string DefaultCode = "DEFAULT";
        public string Code { get; set; } = DefaultCode;
        public int WorldSeed { get; set; }
        public double Radius { get; set; }
        public int PatchSegments { get; set; }
        public double RenderResolution { get; set; }
        public double ColliderResolution { get; set; }
        public double RegionSize { get; set; }
        public double RegionBlend { get; set; }
        public double LandBias { get; set; }
        public double ReliefScale { get; set; }
        public double SeaLevel { get; set; }
        public double PreviousRadius { get; set; }
        public int WipeGeneration { get; set; }
        public int LastWipeRecords { get; set; }
        public int MaxSettlements { get; set; }
        public int SettlementPopulationCap { get; set; }
        public int ResidentsPerExtraWorker { get; set; }
        /// <summary>
        /// These defaults apply only to records built in memory; FromJson uses 0 or false for a
        /// missing mob field, not these values.
        /// </summary>
        public int WandererNpcCount { get; set; } = 100;
        public bool MobServiceEnabled { get; set; } = true;
        public double MobPlayerActivationRadius { get; set; } = 400;
        public double MobNpcActivationRadius { get; set; } = 20;
        public int MobSlotsPerCell { get; set; } = 2;
        public int MobMaxActive { get; set; } = 256;
        /// <summary>
        /// True by default for in-memory records; FromJson sets it from whether all six mob fields
        /// exist in the row.
        /// </summary>
        public bool MobSettingsAvailable { get; set; } = true;
        public string ClockState { get; set; } = "";
        public int ClockWipeGeneration { get; set; }

        /// <summary>
        /// Inclusive bounds: wanderers 0 to 10000, player radius 50 to 1000, NPC radius 10 to 100,
        /// slots 1 to 8, max active 1 to 2048. The in-memory defaults (100, 400, 20, 2, 256) pass;
        /// a loaded row without mobMaxActive fails on MobSettingsAvailable even if every other
        /// value is in range.
        /// </summary>
        public void ValidateMobSettings()
        {
            // Loading must succeed even with missing values, but a mob service must never
            // start from missing or out-of-range settings.
            if (!MobSettingsAvailable || WandererNpcCount < 0 || WandererNpcCount > 10_000
                || !FiniteRange(MobPlayerActivationRadius, 50, 1000)
                || !FiniteRange(MobNpcActivationRadius, 10, 100)
                || MobSlotsPerCell < 1 || MobSlotsPerCell > 8
                || MobMaxActive < 1 || MobMaxActive > 2048)
            {
                throw new InvalidOperationException("BC mob settings are missing or outside safe bounds.");
            }
        }
        /// <summary>
        /// Inclusive range check that also rejects NaN and both infinities.
        /// </summary>
        private static bool FiniteRange(double value, double min, double max)
        { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= min && value <= max; }
    }

    public sealed class BusinessCentralWorldSettingsStore : IDisposable
    {
        private readonly BusinessCentralHttp http;
        public BusinessCentralWorldSettingsStore(BusinessCentralOptions options,
            HttpMessageHandler handler = null)
        { http = new BusinessCentralHttp(options, handler, false); }
        /// <summary>
        /// The key matches WorldSettingsRecord.DefaultCode, so only one row is ever addressed.
        /// </summary>
        private string RecordPath => http.WorldPath + "worldSettings('DEFAULT')";

        public async Task<WorldSettingsRecord> ReadAsync(CancellationToken ct)
        {
            using (HttpResponseMessage response = await http.SendAsync(HttpMethod.Get, RecordPath, null, ct)
                       .ConfigureAwait(false))
                return FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false));
        }

        /// <summary>Creates the first topology only if BC lacks the singleton. Does not wipe.</summary>
        public async Task<(WorldSettingsRecord Record, bool Created)> LoadOrCreateAsync(
            WorldSettingsRecord initial, CancellationToken ct)
        {
            using (HttpResponseMessage response = await http.SendAsync(HttpMethod.Get, RecordPath, null, ct)
                       .ConfigureAwait(false))
            {
                // Every status other than 404, including errors, goes to ReadResponseAsync; only a
                // missing singleton leads to the POST below.
                if (response.StatusCode != HttpStatusCode.NotFound)
                    return (FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false)), false);
            }
            // The initial record is created from ToJson, so the row returned by the POST supplies
            // the generation fields that ToJson does not send.
            using (HttpResponseMessage response = await http.SendAsync(HttpMethod.Post,
                       http.WorldPath + "worldSettings", ToJson(initial), ct).ConfigureAwait(false))
                return (FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false)), true);
        }

        /// <summary>Asks BC to wipe the singleton's world, then reads back the updated record.</summary>
        public async Task<WorldSettingsRecord> WipeAsync(CancellationToken ct)
        {
            // The response of the wipe action is only checked and never parsed, so a second GET
            // fetches the record with its new WipeGeneration and LastWipeRecords.
            using (HttpResponseMessage response = await http.SendAsync(
                       HttpMethod.Post, RecordPath + "/Microsoft.NAV.wipe", new JObject(), ct).ConfigureAwait(false))
                await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
            using (HttpResponseMessage response = await http.SendAsync(HttpMethod.Get, RecordPath, null, ct)
                       .ConfigureAwait(false))
                return FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false));
        }
        public async Task CheckpointClockAsync(string state, double elapsedHours, int generation,
            CancellationToken ct)
        {
            // State must be 1 to 2048 characters, hours must be finite and not negative, and
            // generation must not be negative; anything else throws before a request is sent.
            if (string.IsNullOrEmpty(state) || state.Length > 2048 || double.IsNaN(elapsedHours)
                || double.IsInfinity(elapsedHours) || elapsedHours < 0 || generation < 0)
                throw new ArgumentException("Invalid world clock checkpoint.");
            // The caller's generation travels as expectedWipeGeneration, next to the clock state
            // and elapsed hours.
            using (HttpResponseMessage response = await http.SendAsync(HttpMethod.Post,
                       RecordPath + "/Microsoft.NAV.checkpointClock", new JObject {
                           ["state"] = state, ["elapsedHours"] = elapsedHours,
                           ["expectedWipeGeneration"] = generation }, ct).ConfigureAwait(false))
                await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        }
        /// <summary>
        /// Formatting with the invariant culture keeps the key in plain digits, so seed -42 gives
        /// "agentWorldStates(-42)".
        /// </summary>
        public async Task<double?> ReadLegacyClockHoursAsync(int worldSeed, CancellationToken ct)
        {
            // A missing row means there is no stored legacy time.
            string path = http.WorldPath + "agentWorldStates("
                + worldSeed.ToString(CultureInfo.InvariantCulture) + ")";
            using (HttpResponseMessage response = await http.SendAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false))
            {
                // Only 404 means "no legacy time"; other failures go through ReadResponseAsync.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                JObject row = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
                double? hours = row.Value<double?>("savedHours");
                // A row with a missing, non-finite or negative savedHours throws instead of
                // returning null, so a corrupt value is never treated as an absent one.
                if (!hours.HasValue || double.IsNaN(hours.Value) || double.IsInfinity(hours.Value) || hours.Value < 0)
                    throw new System.IO.InvalidDataException("Invalid legacy BC world time.");
                return hours;
            }
        }
        /// <summary>
        /// Only configurable fields are written; PreviousRadius, WipeGeneration, LastWipeRecords
        /// and the clock fields are read by FromJson but never sent from here.
        /// </summary>
        public static JObject ToJson(WorldSettingsRecord r)
        {
            return new JObject {
                ["code"] = r.Code, ["worldSeed"] = r.WorldSeed, ["radius"] = r.Radius,
                ["patchSegments"] = r.PatchSegments, ["renderResolution"] = r.RenderResolution,
                ["colliderResolution"] = r.ColliderResolution, ["regionSize"] = r.RegionSize,
                ["regionBlend"] = r.RegionBlend, ["landBias"] = r.LandBias,
                ["reliefScale"] = r.ReliefScale, ["seaLevel"] = r.SeaLevel,
                ["maxSettlements"] = r.MaxSettlements,
                ["settlementPopulationCap"] = r.SettlementPopulationCap,
                ["residentsPerExtraWorker"] = r.ResidentsPerExtraWorker,
                ["wandererNpcCount"] = r.WandererNpcCount, ["mobServiceEnabled"] = r.MobServiceEnabled,
                ["mobPlayerActivationRadius"] = r.MobPlayerActivationRadius,
                ["mobNpcActivationRadius"] = r.MobNpcActivationRadius,
                ["mobSlotsPerCell"] = r.MobSlotsPerCell, ["mobMaxActive"] = r.MobMaxActive
            };
        }
        /// <summary>
        /// Missing numbers become 0, a missing flag becomes false, and a missing code becomes
        /// DEFAULT; mob availability is judged by whether each field is present, not by its value.
        /// </summary>
        public static WorldSettingsRecord FromJson(JObject row)
        {
            return new WorldSettingsRecord {
                Code = row.Value<string>("code") ?? WorldSettingsRecord.DefaultCode,
                WorldSeed = row.Value<int?>("worldSeed") ?? 0,
                Radius = Number(row, "radius"), PatchSegments = row.Value<int?>("patchSegments") ?? 0,
                RenderResolution = Number(row, "renderResolution"),
                ColliderResolution = Number(row, "colliderResolution"),
                RegionSize = Number(row, "regionSize"), RegionBlend = Number(row, "regionBlend"),
                LandBias = Number(row, "landBias"), ReliefScale = Number(row, "reliefScale"),
                SeaLevel = Number(row, "seaLevel"), PreviousRadius = Number(row, "previousRadius"),
                WipeGeneration = row.Value<int?>("wipeGeneration") ?? 0,
                LastWipeRecords = row.Value<int?>("lastWipeRecords") ?? 0,
                MaxSettlements = row.Value<int?>("maxSettlements") ?? 0,
                SettlementPopulationCap = row.Value<int?>("settlementPopulationCap") ?? 0,
                ResidentsPerExtraWorker = row.Value<int?>("residentsPerExtraWorker") ?? 0,
                WandererNpcCount = row.Value<int?>("wandererNpcCount") ?? 0,
                MobServiceEnabled = row.Value<bool?>("mobServiceEnabled") ?? false,
                MobPlayerActivationRadius = Number(row, "mobPlayerActivationRadius"),
                MobNpcActivationRadius = Number(row, "mobNpcActivationRadius"),
                MobSlotsPerCell = row.Value<int?>("mobSlotsPerCell") ?? 0,
                MobMaxActive = row.Value<int?>("mobMaxActive") ?? 0,
                MobSettingsAvailable = row["wandererNpcCount"] != null && row["mobServiceEnabled"] != null
                    && row["mobPlayerActivationRadius"] != null && row["mobNpcActivationRadius"] != null
                    && row["mobSlotsPerCell"] != null && row["mobMaxActive"] != null,
                ClockState = row.Value<string>("clockState") ?? "",
                ClockWipeGeneration = row.Value<int?>("clockWipeGeneration") ?? 0
            };
        }
        /// <summary>
        /// Absent or JSON-null values give 0, a string such as "12.5" is parsed with the invariant
        /// culture to 12.5, and a non-numeric string throws FormatException.
        /// </summary>
        private static double Number(JObject row, string name)
        {
            JToken value = row[name];
            if (value == null || value.Type == JTokenType.Null) return 0d;
            // Decimals may arrive as JSON strings.
            return value.Type == JTokenType.String
                ? double.Parse(value.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture)
                : value.Value<double>();
        }

        public void Dispose() { http.Dispose(); }
    }
}
