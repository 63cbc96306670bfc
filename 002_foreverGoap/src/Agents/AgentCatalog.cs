/*
 * Holds the simulation's catalog of resources, worksites, recipes, jobs, strategies, city kinds,
 * archetypes, production modifiers and economy, society and emigration settings, plus the lookups
 * the rest of the program runs against it. LoadDirectory reads every required JSON file and any
 * optional ones present, keyed by bare file name, and hands them to Parse. ParseTravel,
 * ParseSociety and ParseEconomy read sections with defaults and clamps. ParseSociety and
 * ParseEconomy check ids against catalog dictionaries, so those dictionaries must already be
 * filled. Lookups ignore case and fall back to a default for unknown or null ids instead of
 * failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents
{
    public sealed partial class AgentCatalog
    {
        /// <summary>
        /// Written with forward slashes; FindDefaultDirectory swaps them for the platform separator
        /// before probing.
        /// </summary>
        public const string DefaultRelativePath = "playgrounds/unity/3D/Assets/Resources/NpcData";
        /// <summary>
        /// Each of these must exist, because LoadDirectory reads them with File.ReadAllText, which
        /// throws FileNotFoundException for a missing file and aborts the whole load.
        /// </summary>
        public static readonly string[] Files = { "resource_definitions.json", "worksite_definitions.json", "blueprint_recipes.json", "production_recipes.json", "job_definitions.json", "settlement_strategy_action_definitions.json", "settlement_founding_action_definitions.json", "settlement_strategy_goal_definitions.json", "town_strategy_definitions.json" };
        // Loaded when present.
        public static readonly string[] OptionalFiles = { "settler_archetypes.json", "server_catalog_extensions.json", "production_modifiers.json", "economy_definitions.json" };
        public const string FoundingActionsFile = "settlement_founding_action_definitions.json";
        public const string ExtensionsFile = "server_catalog_extensions.json";

        /// <summary>
        /// Every keyed table uses an ordinal case-insensitive comparer, so "Wood" and "wood" name
        /// the same entry in all lookups below.
        /// </summary>
        public Dictionary<string, ResourceDef> Resources = new Dictionary<string, ResourceDef>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, WorksiteDef> Worksites = new Dictionary<string, WorksiteDef>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, BlueprintDef> Blueprints = new Dictionary<string, BlueprintDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept as a plain list; RecipesForJob and RecipesProducing scan all of it on each call.
        /// </summary>
        public List<RecipeDef> Recipes = new List<RecipeDef>();
        public Dictionary<string, JobDef> Jobs = new Dictionary<string, JobDef>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, StrategyDef> Strategies = new Dictionary<string, StrategyDef>(StringComparer.OrdinalIgnoreCase);
        public List<CityKindDef> CityKinds = new List<CityKindDef>();
        public List<ArchetypeDef> Archetypes = new List<ArchetypeDef>();
        public Dictionary<string, ModifierDef> Modifiers = new Dictionary<string, ModifierDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Upper bound used by ClampQuality; with the default of 3, quality runs from 0 to 3.
        /// </summary>
        public int MaxQuality = 3;
        public EconomyDef Economy = new EconomyDef();
        public SocietyDef Society = new SocietyDef();
        public EmigrationDef Emigration = new EmigrationDef();
        public string Version = "";

        /// <summary>
        /// Only strategies that already start with residents are changed, and a zero or negative
        /// count changes nothing. For example, strategies with 4 and 0 residents and count 6 end up
        /// with 6 and 0.
        /// </summary>
        public void OverrideInitialResidents(int count)
        {
            if (count <= 0) { return; }
            foreach (var strategy in Strategies.Values)
            {
                if (strategy.InitialResidents > 0) { strategy.InitialResidents = count; }
            }
        }
        /// <summary>
        /// Picks the first strategy flagged IsDefault, otherwise the first one the dictionary
        /// enumerates. With no strategies at all, First throws InvalidOperationException.
        /// </summary>
        public StrategyDef DefaultStrategy => Strategies.Values.FirstOrDefault(s => s.IsDefault) ?? Strategies.Values.First();
        /// <summary>
        /// A null id is looked up as "", and any unknown id falls back to DefaultStrategy rather
        /// than returning null.
        /// </summary>
        public StrategyDef Strategy(string id) { return Strategies.TryGetValue(id ?? "", out var s) ? s : DefaultStrategy; }

        // Every city kind a capital can be: those whose strategy has a housing need, or all kinds if none has.
        public List<CityKindDef> CapitalCityKinds()
        {
            // Unknown StrategyIds resolve to the default strategy through Strategy. The "housing"
            // need id is compared case-sensitively, unlike the catalog keys.
            var kinds = CityKinds.Where(k => Strategy(k.StrategyId).Needs.Any(n => n.Id == "housing")).ToList();
            // When no kind qualifies, the catalog's own CityKinds list is returned, not a copy, so
            // a caller that changes the result changes the catalog.
            return kinds.Count > 0 ? kinds : CityKinds;
        }

        // Deterministic cycle through the city kinds, so a run of N capitals holds every kind
        // once per kind-count rather than N random draws.
        public CityKindDef CapitalKindAt(int capitals)
        {
            // Modulo keeps the index in range. With 3 capital kinds, capitals 0 to 5 map to
            // indexes 0,1,2,0,1,2, and capitals = 4 gives index 1. Returns null for a negative
            // count or when there are no kinds.
            var kinds = CapitalCityKinds();
            return kinds.Count > 0 && capitals >= 0 ? kinds[capitals % kinds.Count] : null;
        }

        /// <summary>
        /// Lazily evaluated, so the filter runs each time the result is enumerated; matching goes
        /// through Covers.
        /// </summary>
        public IEnumerable<RecipeDef> RecipesForJob(string jobId) => Recipes.Where(r => Covers(jobId, r.WorkerJobId));

        // A job covers its own role and every role in its covers list; an empty list covers nothing else.
        public bool Covers(string jobId, string role)
        {
            // Checked first, so a job matches its own role even when it has no entry in Jobs.
            if (string.Equals(jobId, role, StringComparison.OrdinalIgnoreCase)) { return true; }
            // An unknown job id covers only itself, because the lookup fails and the method
            // returns false.
            return Jobs.TryGetValue(jobId ?? "", out var job)
                   && job.CoversJobs.Contains(role ?? "", StringComparer.OrdinalIgnoreCase);
        }

        // Upgrade tiers are variant worksites (stump.variantOf=basic_bench_sawyer etc);
        // recipes and patches name the base id, so resolves both ways.
        public string BaseOf(string worksiteId)
        { return Worksites.TryGetValue(worksiteId ?? "", out var site) && site.VariantOf.Length > 0 ? site.VariantOf : worksiteId ?? ""; }

        /// <summary>
        /// Yields the base id first and then every worksite whose VariantOf names it. Using the
        /// comment's example, asking for stump yields basic_bench_sawyer, then stump and its
        /// sibling variants. An unknown id is still yielded as its own root.
        /// </summary>
        public IEnumerable<string> Family(string worksiteId)
        {
            string root = BaseOf(worksiteId);
            yield return root;
            foreach (var site in Worksites.Values)
            { if (string.Equals(site.VariantOf, root, StringComparison.OrdinalIgnoreCase)) { yield return site.Id; } }
        }

        // Folds a site's modifiers into one effect. Modifiers in one stack group add up before being applied.
        public ProductionEffect Effect(WorksiteDef site, IEnumerable<string> modifierIds)
        {
            // Sums per stack group. A modifier without a group stacks under its own id, so the
            // same id listed twice is added into one entry.
            var stacks = new Dictionary<string, (double Duration, double Output)>(StringComparer.OrdinalIgnoreCase);
            var effect = ProductionEffect.None;
            foreach (string id in modifierIds)
            {
                // Unknown modifier ids and modifiers that do not apply to this site are skipped
                // without error.
                if (!Modifiers.TryGetValue(id, out var mod) || !mod.AppliesTo(site)) { continue; }
                string key = mod.StackGroup.Length > 0 ? mod.StackGroup : mod.Id;
                stacks.TryGetValue(key, out var sum);
                // Percents are fractions added inside a group. Two duration modifiers of -0.6 in
                // one group sum to -1.2, and 1.0 + -1.2 is then floored to 0.1. As separate groups
                // they would each give 0.4, multiplying to 0.16.
                stacks[key] = (sum.Duration + mod.DurationPercent, sum.Output + mod.OutputPercent);
                // Quality deltas add up across all modifiers regardless of group and are not
                // clamped here; ClampQuality is separate.
                effect.QualityDelta += mod.QualityDelta;
            }
            foreach (var (duration, output) in stacks.Values)
            {
                // Each group multiplies the factor. The floor keeps durations at no less than a
                // tenth, and output can drop to zero but never below.
                effect.DurationFactor *= Math.Max(0.1, 1.0 + duration);
                effect.OutputFactor *= Math.Max(0.0, 1.0 + output);
            }
            return effect;
        }

        /// <summary>
        /// Pins quality to the range 0..MaxQuality; with MaxQuality 3, an input of 5 gives 3 and -1
        /// gives 0.
        /// </summary>
        public int ClampQuality(int quality) { return Math.Max(0, Math.Min(MaxQuality, quality)); }

        /// <summary>
        /// Unknown or null worksite ids count as tier 1.
        /// </summary>
        public int Tier(string worksiteId)
        { return Worksites.TryGetValue(worksiteId ?? "", out var s) ? s.Tier : 1; }

        /// <summary>
        /// Output keys match case-insensitively, and a recipe with several outputs is returned for
        /// each of them.
        /// </summary>
        public IEnumerable<RecipeDef> RecipesProducing(string resourceKey)
        { return Recipes.Where(r => r.Outputs.Any(o => string.Equals(o, resourceKey, StringComparison.OrdinalIgnoreCase))); }

        // Resources the catalog declares as food.
        public bool IsFood(string resourceKey)
        { return Resources.TryGetValue(resourceKey ?? "", out var r) && r.IsFood; }

        // A keyed selector matches its key or an alternative key; a keyless one matches resources carrying all its tags.
        public bool Matches(ResourceSelector selector, string resourceKey)
        {
            // A keyed selector ignores its tags and matches only its key or one of its alternative
            // keys.
            if (selector.Key.Length > 0)
            { return string.Equals(selector.Key, resourceKey, StringComparison.OrdinalIgnoreCase) || selector.AlternativeKeys.Contains(resourceKey, StringComparer.OrdinalIgnoreCase); }
            // A keyless selector with no tags matches nothing, and an unknown resource never
            // matches by tags.
            return selector.Tags.Length > 0 && Resources.TryGetValue(resourceKey ?? "", out var r) && selector.Tags.All(r.Tags.Contains);
        }

        // Stack size comes from the data; unknown resources stack to 10.
        public int StackSize(string resourceKey)
        { return Resources.TryGetValue(resourceKey ?? "", out var r) ? r.StackSize : 10; }

        // Walks up from start (by default the app's base directory) until it finds the data folder.
        public static string FindDefaultDirectory(string start = null)
        {
            // Probes start, then each parent, up to the file-system root, returning the nearest
            // match. Returns null if no ancestor holds the data folder.
            for (var dir = new DirectoryInfo(start ?? AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                // Converts the stored forward slashes so the combined path is valid on Windows as
                // well.
                string candidate = Path.Combine(dir.FullName, DefaultRelativePath.Replace('/', Path.DirectorySeparatorChar));
                if (Directory.Exists(candidate)) { return candidate; }
            }
            return null;
        }

        public static AgentCatalog LoadDirectory(string directory)
        {
            // The map keys are the bare file names from Files, so Parse looks sections up by name,
            // not by path.
            var map = Files.ToDictionary(f => f, f => File.ReadAllText(Path.Combine(directory, f)));
            foreach (string optional in OptionalFiles)
            {
                string path = Path.Combine(directory, optional);
                // Optional files are added only when present; an absent one simply has no key in
                // the map.
                if (File.Exists(path)) { map[optional] = File.ReadAllText(path); }
            }
            return Parse(map);
        }

        /// <summary>
        /// Updates def in place. A key that is absent or not a number leaves the existing value, so
        /// def's current values act as the defaults.
        /// </summary>
        static void ParseTravel(JObject travel, TravelDef def)
        {
            // Negative leg counts become 0, and the two distances are floored at 0.2.
            def.MaxLegs = Math.Max(0, Int(travel, "maxLegs", def.MaxLegs));
            def.LegDistance = Math.Max(0.2, Dbl(travel, "legDistance", def.LegDistance));
            def.SearchRadius = Math.Max(0.2, Dbl(travel, "searchRadius", def.SearchRadius));
            // Unlike its neighbours, the join threshold is taken as given, with no clamp.
            def.JoinThreshold = Dbl(travel, "joinThreshold", def.JoinThreshold);
            // Weights are read only when "weights" is a JSON object; otherwise all five keep their
            // prior values.
            if (travel["weights"] is JObject w)
            {
                def.WeightBeds = Dbl(w, "beds", def.WeightBeds);
                def.WeightJobs = Dbl(w, "jobs", def.WeightJobs);
                def.WeightMarket = Dbl(w, "market", def.WeightMarket);
                def.WeightCrowding = Dbl(w, "crowding", def.WeightCrowding);
                def.WeightDistance = Dbl(w, "distance", def.WeightDistance);
            }
        }

        /// <summary>
        /// Validates against c.Strategies and c.Archetypes, so both must be loaded before this
        /// runs.
        /// </summary>
        static SocietyDef ParseSociety(JObject root, AgentCatalog c)
        {
            var s = new SocietyDef();
            if (root["immigration"] is JObject im)
            {
                s.DefaultMaxPerDay = Math.Max(0, Int(im, "defaultMaxPerDay", s.DefaultMaxPerDay));
                foreach (JObject e in Items(im, "strategies"))
                {
                    string sid = Str(e, "strategyId");
                    // Entries without a strategyId are skipped, while one naming an unknown
                    // strategy fails the whole load.
                    if (sid.Length == 0) { continue; }
                    if (!c.Strategies.ContainsKey(sid)) { throw new InvalidDataException("Immigration rule references unknown strategy '" + sid + "'."); }
                    // A later entry for the same strategy replaces an earlier one. Missing limits
                    // become 0, and negative limits are raised to 0.
                    s.Immigration[sid] = new ImmigrationRule { MaxPerDay = Math.Max(0, Int(e, "maxPerDay", 0)), MaxResidents = Math.Max(0, Int(e, "maxResidents", 0)) };
                }
            }
            foreach (JObject e in Items(root, "cultures"))
            {
                // Cultures without an id are dropped, and a repeated id keeps the last definition.
                var cult = new CultureDef { Id = Str(e, "id"), MinFreeBeds = Math.Max(0, Int(e, "minFreeBeds", 0)), MaxPerDay = Math.Max(0, Int(e, "maxPerDay", 0)) };
                if (cult.Id.Length == 0) { continue; }
                foreach (string a in Strings(e, "accepts")) { cult.Accepts.Add(a); }
                foreach (string a in Strings(e, "allies")) { cult.Allies.Add(a); }
                s.Cultures[cult.Id] = cult;
            }
            // A culture referenced by the rules must be declared under "cultures" or be used by a strategy or archetype;
            // anything else is treated as a typo.
            var known = new HashSet<string>(s.Cultures.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var st in c.Strategies.Values) { known.Add(st.Culture); }
            foreach (var ar in c.Archetypes) { if (ar.Culture.Length > 0) { known.Add(ar.Culture); } }
            // Throws on the first referenced culture that is neither declared nor used by a
            // strategy or archetype.
            foreach (string id in s.ReferencedCultures()) { if (!known.Contains(id)) { throw new InvalidDataException("Culture rule references unknown culture '" + id + "'."); } }

            // Every diplomacy value is floored at 0. Note that the trade-tie JSON keys
            // (tradeTiePerUnit, tradeTieDecayPerDay, maxTradeTie) differ from the property names.
            if (root["diplomacy"] is JObject d)
            {
                var dip = s.Diplomacy;
                dip.InfluenceBase = Math.Max(0, Dbl(d, "influenceBase", dip.InfluenceBase));
                dip.InfluencePerResident = Math.Max(0, Dbl(d, "influencePerResident", dip.InfluencePerResident));
                dip.ConflictPerDay = Math.Max(0, Dbl(d, "conflictPerDay", dip.ConflictPerDay));
                dip.DecayPerDay = Math.Max(0, Dbl(d, "decayPerDay", dip.DecayPerDay));
                dip.MaxConflict = Math.Max(0, Dbl(d, "maxConflict", dip.MaxConflict));
                dip.RefuseAbove = Math.Max(0, Dbl(d, "refuseAbove", dip.RefuseAbove));
                dip.TiePerUnit = Math.Max(0, Dbl(d, "tradeTiePerUnit", dip.TiePerUnit));
                dip.TieDecayPerDay = Math.Max(0, Dbl(d, "tradeTieDecayPerDay", dip.TieDecayPerDay));
                dip.AllianceAbove = Math.Max(0, Dbl(d, "allianceAbove", dip.AllianceAbove));
                dip.MaxTie = Math.Max(0, Dbl(d, "maxTradeTie", dip.MaxTie));
            }
            return s;
        }

        /// <summary>
        /// Validates against c.Resources, c.Worksites and c.Jobs, so those must be loaded first.
        /// </summary>
        static EconomyDef ParseEconomy(JObject root, AgentCatalog c)
        {
            var e = new EconomyDef();
            // Enabled unless "enabled" is given as a boolean false.
            e.Enabled = !(root["enabled"]?.Type == JTokenType.Boolean) || Bool(root, "enabled");
            // The currency key is replaced only by a non-empty string, so a blank value keeps the
            // default.
            if (Str(root, "currencyKey").Length > 0) { e.CurrencyKey = Str(root, "currencyKey"); }

            if (root["prices"] is JObject pr)
            {
                // DefaultPrice is read before basePrices on purpose: an entry with no "price"
                // takes this file's default, not the built-in one.
                e.DefaultPrice = Math.Max(1, Int(pr, "defaultPrice", e.DefaultPrice));
                foreach (JObject b in Items(pr, "basePrices"))
                {
                    string key = Str(b, "resourceKey");
                    if (key.Length == 0) { continue; }
                    if (!c.Resources.ContainsKey(key)) { throw new InvalidDataException("Economy price references unknown resource '" + key + "'."); }
                    // Each base price is at least 1, and an unknown resource key fails the load.
                    e.BasePrices[key] = Math.Max(1, Int(b, "price", e.DefaultPrice));
                }
                e.ReferenceStock = Math.Max(1, Dbl(pr, "referenceStock", e.ReferenceStock));
                e.MinScarcity = Math.Max(0.01, Dbl(pr, "minScarcityFactor", e.MinScarcity));
                // MinScarcity is read first so the maximum can be raised to at least the minimum.
                // A max of 0.5 with a min of 0.8 becomes 0.8.
                e.MaxScarcity = Math.Max(e.MinScarcity, Dbl(pr, "maxScarcityFactor", e.MaxScarcity));
                // Spread is clamped to the range 0..0.9.
                e.Spread = Math.Max(0, Math.Min(0.9, Dbl(pr, "spread", e.Spread)));
                if (pr["qualityPriceFactors"] is JArray qf)
                {
                    // Entries that are not numbers are dropped and negatives become 0. For
                    // example, [1, "x", -2, 1.5] gives [1, 0, 1.5], and an all-invalid array keeps
                    // the previous factors.
                    var factors = qf.Where(IsNumber).Select(t => Math.Max(0.0, (double)t)).ToList();
                    if (factors.Count > 0) { e.QualityPriceFactors = factors; }
                }
            }
            if (root["market"] is JObject m)
            {
                if (Str(m, "worksiteId").Length > 0) { e.MarketWorksiteId = Str(m, "worksiteId"); }
                if (Str(m, "attendantJobId").Length > 0) { e.MerchantJobId = Str(m, "attendantJobId"); }
                e.AttendantRadius = Math.Max(1, Dbl(m, "attendantRadius", e.AttendantRadius));
                // Unlike Strings, entries that are not strings are kept here as "", so positions
                // in the list are preserved.
                if (m["buildAtScales"] is JArray scales) { e.MarketScales = scales.Select(t => t.Type == JTokenType.String ? ((string)t ?? "").Trim() : "").ToList(); }
                e.MarketMinResidents = Math.Max(0, Int(m, "minResidents", e.MarketMinResidents));
            }
            if (root["trade"] is JObject tr)
            {
                e.TravelCostPerDistance = Math.Max(0, Dbl(tr, "travelCostPerDistance", e.TravelCostPerDistance));
                e.MinProfit = Math.Max(0, Int(tr, "minProfit", e.MinProfit));
                e.MaxTripDistance = Math.Max(0, Dbl(tr, "maxTripDistance", e.MaxTripDistance));
                e.MaxCarry = Math.Max(1, Int(tr, "maxCarry", e.MaxCarry));
                e.KeepStock = Math.Max(0, Int(tr, "keepStock", e.KeepStock));
                // Assigned even when missing, so no traderJobId means an empty id. That id is
                // checked against Jobs only when non-empty.
                e.TraderJobId = Str(tr, "traderJobId");
                e.TraderMinResidents = Math.Max(0, Int(tr, "traderMinResidents", e.TraderMinResidents));
                // The ally travel discount is clamped to the range 0..1.
                e.AllyTravelDiscount = Math.Max(0, Math.Min(1, Dbl(tr, "allyTravelDiscount", e.AllyTravelDiscount)));
                e.SupplyValueFactor = Math.Max(0, Dbl(tr, "supplyValueFactor", e.SupplyValueFactor));
            }
            if (root["playerMarkets"] is JObject pm)
            {
                // Only non-blank string entries survive, and a present array replaces the default
                // list entirely.
                if (pm["worksiteIds"] is JArray ps) { e.PlayerMarketWorksites = ps.Where(t => t.Type == JTokenType.String).Select(t => ((string)t ?? "").Trim()).Where(t => t.Length > 0).ToList(); }
                e.PlayerReach = Math.Max(1, Dbl(pm, "playerReach", e.PlayerReach));
                e.MaxUnitsPerPlayerTrade = Math.Max(1, Int(pm, "maxUnitsPerTrade", e.MaxUnitsPerPlayerTrade));
            }
            if (root["wallets"] is JObject w)
            {
                e.ResidentStartCoins = Math.Max(0, Int(w, "residentStartCoins", e.ResidentStartCoins));
                e.CapitalTreasury = Math.Max(0, Int(w, "capitalTreasury", e.CapitalTreasury));
                e.SettlementTreasury = Math.Max(0, Int(w, "settlementTreasury", e.SettlementTreasury));
            }

            // References are checked only for an enabled economy; a disabled one may name ids that
            // do not exist.
            if (e.Enabled)
            {
                // If "market" gave no worksiteId, the EconomyDef default is what gets validated
                // here.
                if (!c.Worksites.ContainsKey(e.MarketWorksiteId))
                {
                    throw new InvalidDataException("Economy market worksite '" + e.MarketWorksiteId + "' is unknown.");
                }
                if (!c.Jobs.ContainsKey(e.MerchantJobId))
                {
                    throw new InvalidDataException("Economy attendant job '" + e.MerchantJobId + "' is unknown.");
                }
                if (e.TraderJobId.Length > 0 && !c.Jobs.ContainsKey(e.TraderJobId))
                {
                    throw new InvalidDataException("Economy trader job '" + e.TraderJobId + "' is unknown.");
                }
                foreach (string id in e.PlayerMarketWorksites)
                {
                    if (!c.Worksites.ContainsKey(id)) { throw new InvalidDataException("Economy player market worksite '" + id + "' is unknown."); }
                }
            }
            return e;
        }

        // Strategy inheritance resolved down the whole "extends" chain; unknown or cyclic parents are rejected rather than silently defaulted.
        static IEnumerable<JObject> ResolveStrategies(List<JObject> raw)
        {
            // Entries without an id are dropped, and a repeated id keeps the last object.
            var byId = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in raw) { if (Str(o, "id").Length > 0) { byId[Str(o, "id")] = o; } }
            var resolved = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            // Memoized, so each strategy is resolved once and a shared parent is cloned from its
            // cached result.
            JObject Resolve(string id, int depth)
            {
                if (resolved.TryGetValue(id, out var done)) { return done; }
                JObject kind = byId[id];
                string parent = Str(kind, "extends");
                if (parent.Length == 0) { return resolved[id] = kind; }
                // Self-extension is caught directly. Longer cycles recurse until the depth cap, so
                // a chain of more than nine extends links also throws.
                if (depth > 8 || !byId.ContainsKey(parent) || string.Equals(parent, id, StringComparison.OrdinalIgnoreCase))
                { throw new InvalidDataException("Strategy '" + id + "' extends unknown or cyclic strategy '" + parent + "'."); }
                // Cloning keeps the cached parent intact, since the merge below mutates the copy.
                var merged = (JObject)Resolve(parent, depth + 1).DeepClone();
                // These keys are not inherited from the parent; the child gets them back only if
                // it sets them itself.
                merged.Remove("id"); merged.Remove("defaultStrategy"); merged.Remove("townGhost"); merged.Remove("extends");
                // Nested objects merge key by key, but arrays are replaced whole. A parent with
                // needs [a, b] and a child with needs [c] resolves to [c].
                merged.Merge(kind, new JsonMergeSettings { MergeArrayHandling = Newtonsoft.Json.Linq.MergeArrayHandling.Replace });
                return resolved[id] = merged;
            }
            // ToList forces every strategy to resolve now, so bad extends chains throw during
            // loading, not when the result is enumerated later.
            return byId.Keys.Select(id => Resolve(id, 0)).ToList();
        }

        /// <summary>
        /// A six-digit value gets "FF" appended before parsing, so "#102030" is read as "102030FF".
        /// Any other length or a parse failure returns uint.MaxValue.
        /// </summary>
        public static uint Hex(string hex)
        {
            hex = (hex ?? "").Trim().TrimStart('#');
            if (hex.Length == 6) { hex += "FF"; }
            return hex.Length == 8 && uint.TryParse(hex, NumberStyles.HexNumber, null, out uint rgba) ? rgba : uint.MaxValue;
        }

        static ConditionDef Condition(JObject o)
        {
            // A missing comparison becomes "GreaterThanOrEqual", and missing numbers become 0.0.
            return new ConditionDef
            {
                SensorId = Str(o, "sensorId"),
                Comparison = Str(o, "comparison").Length > 0 ? Str(o, "comparison") : "GreaterThanOrEqual",
                Threshold = Dbl(o, "threshold", 0.0),
                ThresholdMetricKey = Str(o, "thresholdMetricKey"),
                NeedId = Str(o, "needId"),
                ResourceTargetId = Str(o, "resourceTargetId"),
                ResourceKey = Str(o, "resourceKey"),
                CompareResourceKey = Str(o, "compareResourceKey"),
                Role = Str(o, "role"),
                WorksiteIds = Strings(o, "worksiteIds").ToArray(),
                WorksiteTagsAll = Strings(o, "worksiteTagsAll").ToArray(),
                FallbackWorksiteIds = Strings(o, "fallbackWorksiteIds").ToArray(),
                Add = Dbl(o, "add", 0.0),
                MaxContribution = Dbl(o, "maxContribution", 0.0)
            };
        }

        /// <summary>
        /// A null object yields an empty group with the group's default mode. Otherwise only mode
        /// "any" sets All to false, and nested groups are parsed recursively.
        /// </summary>
        static ConditionGroup Group(JObject o)
        {
            var g = new ConditionGroup();
            if (o == null) { return g; }
            g.All = !string.Equals(Str(o, "mode"), "any", StringComparison.OrdinalIgnoreCase);
            foreach (JObject c in Items(o, "conditions")) { g.Conditions.Add(Condition(c)); }
            foreach (JObject child in Items(o, "groups")) { g.Groups.Add(Group(child)); }
            return g;
        }

        static ResourceSelector Selector(JObject o)
        {
            // The amount is at least 1, so a missing, zero or negative amount becomes 1;
            // alternative keys are not read here.
            return new ResourceSelector { Key = Str(o, "resourceKey"), Tags = Strings(o, "tags").ToArray(), Amount = Math.Max(1, Int(o, "amount", 1)) };
        }

        /// <summary>
        /// Items that are not objects are skipped, and a missing or non-array property gives an
        /// empty sequence.
        /// </summary>
        static IEnumerable<JObject> Items(JObject o, string name) { return (o[name] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>(); }

        // String-typed JSON values are unwrapped to their actual value and trimmed; other tokens and empty strings are skipped.
        static IEnumerable<string> Strings(JObject o, string name) { return (o[name] as JArray)?.Select(t => t.Type == JTokenType.String ? ((string)t ?? "").Trim() : "").Where(s => s.Length > 0) ?? Enumerable.Empty<string>(); }
        /// <summary>
        /// Non-string values, including numbers, read as "", which callers treat as absent.
        /// </summary>
        static string Str(JObject o, string name) { return o[name]?.Type == JTokenType.String ? ((string)o[name] ?? "").Trim() : ""; }
        static bool IsNumber(JToken t) { return t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float); }
        /// <summary>
        /// Math.Round uses banker's rounding here, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        static int Int(JObject o, string name, int fallback) { return IsNumber(o[name]) ? (int)Math.Round((double)o[name]) : fallback; }
        static double Dbl(JObject o, string name, double fallback) { return IsNumber(o[name]) ? (double)o[name] : fallback; }
        /// <summary>
        /// True only for a real JSON boolean true; strings and numbers give false.
        /// </summary>
        static bool Bool(JObject o, string name) { return o[name]?.Type == JTokenType.Boolean && (bool)o[name]; }
        /// <summary>
        /// Channels run from 0 to 1 and are scaled to bytes, packed with r in the top byte and a in
        /// the lowest. A missing channel reads as 1, giving 255, and r = 0.5 rounds to 128. A null
        /// object returns the fallback.
        /// </summary>
        static uint Color(JObject o, uint fallback)
        {
            uint C(double v) { return (uint)Math.Max(0, Math.Min(255, Math.Round(v * 255.0))); }
            return o == null ? fallback : (C(Dbl(o, "r", 1)) << 24) | (C(Dbl(o, "g", 1)) << 16) | (C(Dbl(o, "b", 1)) << 8) | C(Dbl(o, "a", 1));
        }
    }
}
