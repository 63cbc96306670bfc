/*
 * Builds AgentCatalog definitions from a map of JSON file names to file text. Parse first turns
 * every file into a JObject, then reads the sections in a fixed order: resources, worksites,
 * blueprints, jobs, recipes, modifiers, actions, goals, strategies, archetypes, and finally the
 * society and economy settings. The order matters because goals look up actions, strategies look
 * up goals, and archetypes look up strategies that are already built. Small helpers turn entries
 * into selectors, amounts and formulas. Wrap prefixes any InvalidDataException with the file and
 * key where it arose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents
{
    public sealed partial class AgentCatalog
    {
        /// <summary>
        /// Builds the catalog from the JSON files by name. Each file holds its own section
        /// (resources, worksites, blueprints, recipes, jobs, actions, strategyGoals, strategies);
        /// the server extensions file may add to any of them. Later entries with the same id
        /// replace earlier ones, and entries without an id are dropped, except recipes, which are
        /// all kept. Version is the SHA-256 of the files, so two loads of the same text agree and
        /// any changed byte differs.
        /// </summary>
        public static AgentCatalog Parse(IReadOnlyDictionary<string, string> files)
        {
            // The hash covers the name and text of every file given, including files that no
            // section reads.
            var c = new AgentCatalog { Version = ContentHash(files) };
            var roots = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (var file in files)
            {
                // A JSON syntax error becomes an InvalidDataException that names the file, the
                // same exception type used by every other load error.
                try { roots[file.Key] = JObject.Parse(file.Value); }
                catch (JsonException e) { throw new InvalidDataException(file.Key + ": " + e.Message, e); }
            }
            // A section from its own files, then from the server extensions.
            IEnumerable<(string File, JObject Item)> Section(string name, params string[] names)
            {
                // ExtensionsFile is visited after a section's own files, so its entries override
                // entries with the same id.
                foreach (string file in names.Append(ExtensionsFile))
                {
                    // A file missing from the map is skipped, so every section file is optional.
                    if (!roots.TryGetValue(file, out var root)) { continue; }
                    foreach (JObject item in Items(root, name)) { yield return (file, item); }
                }
            }
            // Returns null when the file wasn't supplied; callers test for that before reading
            // top-level settings.
            JObject Root(string file) { return roots.TryGetValue(file, out var root) ? root : null; }

            foreach (var (_, o) in Section("resources", "resource_definitions.json"))
            {
                // StackSize is at least 1 even when the file gives 0 or a negative number, and it
                // is 10 when missing.
                var r = new ResourceDef { Key = Str(o, "resourceKey"), IsFood = Bool(o, "isFood"), StackSize = Math.Max(1, Int(o, "stackSize", 10)) };
                r.Tags.UnionWith(Strings(o, "tags"));
                if (r.Key.Length > 0) { c.Resources[r.Key] = r; }
            }
            // maxQuality is a top-level setting of resource_definitions.json, not an entry.
            // Without that file the catalog's current MaxQuality is kept, and a negative value
            // clamps to 0.
            c.MaxQuality = Math.Max(0, Int(Root("resource_definitions.json") ?? new JObject(), "maxQuality", c.MaxQuality));

            foreach (var (_, o) in Section("worksites", "worksite_definitions.json"))
            {
                var w = new WorksiteDef
                {
                    Id = Str(o, "id"), PlacementMode = Str(o, "placementMode"), ColorRgba = Color(o["color"] as JObject, 0xB0B0B0FFu),
                    IsStorage = Bool(o, "isStorageContainer"), HousingCapacity = Math.Max(0, Int(o, "housingCapacity", 0)),
                    HarvestedResourceKey = Str(o, "harvestedResourceKey"), VariantOf = Str(o, "variantOf"), Tier = Int(o, "tier", 1), UpgradeTo = Str(o, "upgradeTo")
                };
                // Axes missing from the scale object default to 1, and without a scale object the
                // WorksiteDef defaults stand.
                if (o["scale"] is JObject scale) { w.ScaleX = Dbl(scale, "x", 1); w.ScaleY = Dbl(scale, "y", 1); w.ScaleZ = Dbl(scale, "z", 1); }
                w.Tags.UnionWith(Strings(o, "tags"));
                w.AcceptedStorage.AddRange(Items(o, "acceptedStorageFilters").Select(Selector));
                // Child entries without a worksiteId are dropped.
                w.ChildWorksites.AddRange(Items(o, "childWorksites").Select(child => Str(child, "worksiteId")).Where(id => id.Length > 0));
                if (w.Id.Length > 0) { c.Worksites[w.Id] = w; }
            }

            // A blueprint without a worksiteKind is ignored (the validator warns about it).
            foreach (var (_, o) in Section("blueprints", "blueprint_recipes.json"))
            {
                var b = new BlueprintDef { WorksiteId = Str(o, "worksiteKind"), SecondsPerResourceUnit = Dbl(o, "secondsPerResourceUnit", 2.0) };
                b.Costs.AddRange(Items(o, "costs").Select(Selector));
                b.Tools.AddRange(Items(o, "requiredToolSelectors").Select(Selector));
                if (b.WorksiteId.Length > 0) { c.Blueprints[b.WorksiteId] = b; }
            }

            foreach (var (_, o) in Section("jobs", "job_definitions.json"))
            {
                var j = new JobDef { Id = Str(o, "id"), DisplayName = Str(o, "displayName"), CanConstruct = Bool(o, "canConstruct"), ColorRgba = Hex(Str(o, "color")) };
                // Unlike worksites, a missing job scale axis keeps the JobDef's own default
                // instead of 1.
                if (o["scale"] is JObject scale) { j.ScaleX = Dbl(scale, "x", j.ScaleX); j.ScaleY = Dbl(scale, "y", j.ScaleY); j.ScaleZ = Dbl(scale, "z", j.ScaleZ); }
                j.CoversJobs.AddRange(Strings(o, "coversJobs"));
                if (j.Id.Length > 0) { c.Jobs[j.Id] = j; }
            }

            foreach (var (_, o) in Section("recipes", "production_recipes.json"))
            {
                var r = new RecipeDef
                {
                    Id = Str(o, "id"), WorkerJobId = Str(o, "workerJobId"), Mode = Str(o, "productionMode"), SecondsPerCycle = Dbl(o, "secondsPerCycle", 1.0),
                    OutputAmount = Int(o, "outputAmount", 1), SuccessChance = Dbl(o, "successChance", 1.0), RequiredParticipants = Int(o, "requiredParticipants", 0),
                    SuccessCooldownSeconds = Dbl(o, "successCooldownSeconds", 0), FailureCooldownSeconds = Dbl(o, "failureCooldownSeconds", 0), BaseQuality = Int(o, "baseQuality", 0)
                };
                r.WorksiteKinds.AddRange(Strings(o, "worksiteKinds"));
                r.Inputs.AddRange(Items(o, "inputCosts").Select(Selector));
                r.Tools.AddRange(Items(o, "requiredToolSelectors").Select(Selector));
                r.PlayerTools.AddRange(Items(o, "playerRequiredToolSelectors").Select(Selector));
                r.Outputs.AddRange(Strings(o, "outputs"));
                r.PlayerContexts.AddRange(Strings(o, "playerContexts"));
                // Recipes are appended, so two recipes with the same id both remain, in file
                // order.
                c.Recipes.Add(r);
            }

            foreach (var (_, o) in Section("modifiers", "production_modifiers.json"))
            {
                var m = new ModifierDef
                {
                    Id = Str(o, "id"), StackGroup = Str(o, "stackGroup"), DurationPercent = Dbl(o, "durationPercent", 0), OutputPercent = Dbl(o, "outputPercent", 0),
                    QualityDelta = Int(o, "qualityDelta", 0), DurationHours = Math.Max(0, Dbl(o, "durationHours", 0)), AutoMinResidents = Int(o, "autoMinResidents", 0)
                };
                // Source is overwritten only when the file gives one; otherwise ModifierDef's
                // default stays.
                if (Str(o, "source").Length > 0) { m.Source = Str(o, "source"); }
                m.AutoReserveFactor = Math.Max(0, Dbl(o, "autoReserveFactor", m.AutoReserveFactor));
                m.WorksiteIds.UnionWith(Strings(o, "worksiteIds"));
                m.Tags.UnionWith(Strings(o, "tags"));
                m.Cost.AddRange(Items(o, "cost").Select(Selector));
                if (m.Id.Length > 0) { c.Modifiers[m.Id] = m; }
            }

            // Founding actions and strategy actions share one id space.
            var actions = new Dictionary<string, StrategyActionDef>(StringComparer.OrdinalIgnoreCase);
            // Ids ignore case, so "Build" and "build" are the same action and the later one wins.
            // This map is local: actions reach the catalog only through the goals that name them.
            foreach (var (_, o) in Section("actions", "settlement_strategy_action_definitions.json", FoundingActionsFile))
            {
                var a = new StrategyActionDef
                {
                    Id = Str(o, "id"), Kind = Str(o, "actionKind"), Priority = Int(o, "priority", 0), Availability = Group(o["availability"] as JObject),
                    DesiredRolePolicyId = Str(o, "desiredRolePolicyId"), WorkerJobId = Str(o, "workerJobId"), ResourceTargetId = Str(o, "resourceTargetId")
                };
                a.TargetWorksiteIds.AddRange(Strings(o, "targetWorksiteIds"));
                // Each conditional target pairs a need id with a fallback worksite, and either may
                // be empty.
                a.ConditionalTargets.AddRange(Items(o, "conditionalTargets").Select(t => new ConditionalTargetDef { NeedId = Str(t, "needId"), FallbackWorksiteId = Str(t, "fallbackWorksiteId") }));
                if (a.Id.Length > 0) { actions[a.Id] = a; }
            }

            var goals = new Dictionary<string, StrategyGoalDef>(StringComparer.OrdinalIgnoreCase);
            foreach (var (file, o) in Section("strategyGoals", "settlement_strategy_goal_definitions.json"))
            {
                var g = new StrategyGoalDef { Id = Str(o, "id"), Controller = Str(o, "controller"), SequenceOrder = Int(o, "sequenceOrder", 0), Relevance = Group(o["relevance"] as JObject) };
                foreach (string id in Strings(o, "actionIds"))
                { g.Actions.Add(actions.TryGetValue(id, out var a) ? a : throw Unknown(file, "strategyGoals '" + g.Id + "' actionIds", "action", id)); }
                if (g.Id.Length > 0) { goals[g.Id] = g; }
            }

            var origin = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var raw = new List<JObject>();
            // Raw strategies are collected first, and the source file of each id is recorded so
            // that later errors name the right file. A repeated id overwrites the recorded file.
            foreach (var (file, o) in Section("strategies", "town_strategy_definitions.json")) { origin[Str(o, "id")] = file; raw.Add(o); }
            // ResolveStrategies sees all raw strategies together before any of them is parsed, and
            // its errors are labelled with town_strategy_definitions.json.
            foreach (JObject o in Wrap("town_strategy_definitions.json", () => ResolveStrategies(raw)))
            {
                var s = ParseStrategy(o, origin[Str(o, "id")], goals);
                c.Strategies[s.Id] = s;
                // The city kinds of every resolved strategy are collected into one catalog-wide
                // list.
                c.CityKinds.AddRange(s.CityKinds);
            }

            const string settlers = "settler_archetypes.json";
            foreach (var (file, o) in Section("archetypes", settlers))
            {
                var a = new ArchetypeDef
                {
                    Id = Str(o, "id"), Culture = Str(o, "culture"), StrategyId = Str(o, "strategyId"), Affiliation = Str(o, "affiliation"),
                    MinAdults = Math.Max(0, Int(o, "minAdults", 0)), MinDonorResidents = Math.Max(0, Int(o, "minDonorResidents", 0)), Weight = Math.Max(0, Dbl(o, "weight", 1.0))
                };
                // An archetype may leave strategyId empty, but a non-empty one must name a
                // strategy parsed above.
                if (a.StrategyId.Length > 0 && !c.Strategies.ContainsKey(a.StrategyId)) { throw Unknown(file, "archetypes '" + a.Id + "' strategyId", "strategy", a.StrategyId); }
                // startKit is read only when it is an array; otherwise the ArchetypeDef default
                // stays.
                if (o["startKit"] is JArray) { a.StartKit = Amounts(o, "startKit"); }
                // A new TravelDef is assigned to the archetype before ParseTravel fills it.
                if (o["travel"] is JObject travel) { ParseTravel(travel, a.Travel = new TravelDef()); }
                if (a.Id.Length > 0) { c.Archetypes.Add(a); }
            }
            // The top level of settler_archetypes.json also holds the emigration and society
            // settings, which are read only when that file was supplied. Emigration is filled into
            // the existing c.Emigration.
            if (Root(settlers) is JObject society)
            {
                if (society["emigration"] is JObject emigration) { ParseEmigration(emigration, c.Emigration); }
                // ParseSociety receives the catalog built so far, so it has to run after every
                // section above; the same holds for the economy below.
                c.Society = Wrap(settlers, () => ParseSociety(society, c));
            }
            if (Root("economy_definitions.json") is JObject economy) { c.Economy = Wrap("economy_definitions.json", () => ParseEconomy(economy, c)); }
            return c;
        }

        static StrategyDef ParseStrategy(JObject o, string file, Dictionary<string, StrategyGoalDef> goals)
        {
            var s = new StrategyDef
            {
                Id = Str(o, "id"), IsDefault = Bool(o, "defaultStrategy"), BaseStrategyId = Str(o, "extends"), Culture = Str(o, "culture"),
                SettlementScale = Str(o, "settlementScale"), ResidentJobId = Str(o, "residentJobId"), InitialResources = Amounts(o, "initialResources"), TradeGoods = Amounts(o, "tradeGoods")
            };
            string key = "strategies '" + s.Id + "' ";
            // Each setting below keeps the StrategyDef default when missing and is clamped as
            // written, e.g. a nightGrowthChance of 1.5 becomes 1 and -0.2 becomes 0.
            s.CityInfluenceRadiusMultiplier = Math.Max(0, Dbl(o, "cityInfluenceRadiusMultiplier", s.CityInfluenceRadiusMultiplier));
            if (Str(o, "townCenterWorksiteId").Length > 0) { s.TownCenterWorksiteId = Str(o, "townCenterWorksiteId"); }
            s.InitialResidents = Math.Max(0, Int(o, "initialResidents", s.InitialResidents));
            s.NightGrowthChance = Math.Max(0, Math.Min(1, Dbl(o, "nightGrowthChance", s.NightGrowthChance)));
            // Foreign builds are accepted unless "acceptsForeignBuilds" is given as false.
            s.AcceptsForeignBuilds = o["acceptsForeignBuilds"]?.Type != JTokenType.Boolean || Bool(o, "acceptsForeignBuilds");
            s.HouseholdFoodReadyFillRatio = Math.Max(0, Dbl(o, "householdFoodReadyFillRatio", s.HouseholdFoodReadyFillRatio));
            s.UpgradeVariantsAtResidents = Int(o, "upgradeVariantsAtResidents", 0);
            s.MaxBuildingTier = Int(o, "maxBuildingTier", s.MaxBuildingTier);
            s.GrowthBlockingNeeds.AddRange(Strings(o, "growthBlockingNeeds"));
            foreach (JObject k in Items(o, "cityKinds"))
            { s.CityKinds.Add(new CityKindDef { WorksiteId = Str(k, "worksiteId"), StrategyId = s.Id, Name = Str(k, "name"), ColorRgba = Hex(Str(k, "color")) }); }
            foreach (JObject n in Items(o, "needs"))
            {
                // Error labels grow with the path, e.g. "strategies 'x' needs 'food' target".
                string need = key + "needs '" + Str(n, "id") + "' ";
                var def = new NeedDef
                {
                    Id = Str(n, "id"), PreferredWorksiteId = Str(n, "preferredWorksiteId"), Target = Expression(n, "target", file, need),
                    PlannedSupply = Expression(n, "plannedSupply", file, need), Shortage = Expression(n, "shortage", file, need)
                };
                def.RelatedWorksiteIds.AddRange(Strings(n, "relatedWorksiteIds"));
                s.Needs.Add(def);
            }
            foreach (JObject t in Items(o, "resourceTargets"))
            { s.ResourceTargets.Add(new ResourceTargetDef { Id = Str(t, "id"), ResourceKey = Str(t, "resourceKey"), DesiredAmount = Expression(t, "desiredAmount", file, key + "resourceTargets '" + Str(t, "id") + "' ") }); }
            foreach (JObject p in Items(o, "rolePolicies"))
            {
                string policy = key + "rolePolicies '" + Str(p, "id") + "' ";
                // A count written as a number is a constant formula; maxDesiredCount may be a
                // number (the cap) or a formula.
                var def = new RolePolicyDef
                {
                    Id = Str(p, "id"), Role = Str(p, "role"), MaxDesiredCount = Int(p, "maxDesiredCount", int.MaxValue),
                    DesiredCount = p["desiredCount"] == null ? null : Expression(p, "desiredCount", file, policy),
                    MaxDesiredCountFormula = Str(p, "maxDesiredCount").Length > 0 ? Expression(p, "maxDesiredCount", file, policy) : null
                };
                def.Contributors.AddRange(Items(p, "contributors").Select(Condition));
                def.MaxRules.AddRange(Items(p, "maxRules").Select(Rule));
                def.MinimumRules.AddRange(Items(p, "minimumRules").Select(Rule));
                s.RolePolicies.Add(def);
            }
            foreach (string id in Strings(o, "goalIds"))
            { s.Goals.Add(goals.TryGetValue(id, out var goal) ? goal : throw Unknown(file, key + "goalIds", "goal", id)); }
            return s;
        }

        static void ParseEmigration(JObject o, EmigrationDef e)
        {
            // Emigration settings keep their current values when absent. Negative values clamp to
            // 0, and crowdingFrom and foundChance also clamp to at most 1.
            e.Threshold = Math.Max(0, Dbl(o, "threshold", e.Threshold));
            e.CrowdingFrom = Math.Max(0, Math.Min(1, Dbl(o, "crowdingFrom", e.CrowdingFrom)));
            // The weights are not clamped, so negative weights are kept as given.
            if (o["weights"] is JObject w)
            {
                e.WeightCrowding = Dbl(w, "crowding", e.WeightCrowding);
                e.WeightHomeless = Dbl(w, "homeless", e.WeightHomeless);
                e.WeightJobless = Dbl(w, "jobless", e.WeightJobless);
            }
            e.MinTownAgeDays = Math.Max(0, Dbl(o, "minTownAgeDays", e.MinTownAgeDays));
            e.IntervalHours = Math.Max(0, Dbl(o, "intervalHours", e.IntervalHours));
            e.MaxTravellingGroups = Math.Max(0, Int(o, "maxTravellingGroups", e.MaxTravellingGroups));
            e.MinLegsBeforeFounding = Math.Max(0, Int(o, "minLegsBeforeFounding", e.MinLegsBeforeFounding));
            e.FoundChance = Math.Max(0, Math.Min(1, Dbl(o, "foundChance", e.FoundChance)));
            e.FoundChancePerLeg = Math.Max(0, Dbl(o, "foundChancePerLeg", e.FoundChancePerLeg));
            e.Drift = Math.Max(0, Dbl(o, "drift", e.Drift));
            e.Provisions = Math.Max(0, Int(o, "provisions", e.Provisions));
            // Travel is filled into the existing e.Travel object, whereas archetypes get a new
            // one.
            if (o["travel"] is JObject travel) { ParseTravel(travel, e.Travel); }
        }

        /// <summary>
        /// A negative count becomes 0, and a missing "when" object reaches Group as null.
        /// </summary>
        static RoleRule Rule(JObject o) { return new RoleRule { Count = Math.Max(0, Int(o, "count", 0)), When = Group(o["when"] as JObject) }; }

        // Resource amounts by key; amounts of one key add up.
        static Dictionary<string, int> Amounts(JObject o, string name)
        {
            var amounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in Items(o, name).Select(Selector).Where(s => s.Key.Length > 0))
            { amounts[s.Key] = (amounts.TryGetValue(s.Key, out int n) ? n : 0) + s.Amount; }
            return amounts;
        }

        // A formula written as text or as a number; a missing one is zero.
        static Formula Expression(JObject o, string name, string file, string key)
        {
            // A numeric value is written back in round-trip format so that Formula.Parse sees the
            // exact number, e.g. 2.5 becomes "2.5".
            string text = IsNumber(o[name]) ? ((double)o[name]).ToString("R", CultureInfo.InvariantCulture) : Str(o, name);
            // Parse errors are labelled with the file, the owning path and the key name.
            return Wrap(file, () => Formula.Parse(text), key + name);
        }

        static InvalidDataException Unknown(string file, string key, string kind, string id)
        { return new InvalidDataException(file + " " + key + ": unknown " + kind + " '" + id + "'."); }

        // Names the file (and the key) in a load error raised below it.
        static T Wrap<T>(string file, Func<T> parse, string key = "")
        {
            try { return parse(); }
            catch (InvalidDataException e) { throw new InvalidDataException(file + (key.Length > 0 ? " " + key : "") + ": " + e.Message, e); }
        }

        static string ContentHash(IReadOnlyDictionary<string, string> files)
        {
            var text = new StringBuilder();
            // Files are sorted by name with ordinal comparison and separated by NUL characters.
            // This keeps the hash independent of dictionary order and stops a name and its text
            // from running together.
            foreach (var file in files.OrderBy(f => f.Key, StringComparer.Ordinal)) { text.Append(file.Key).Append('\0').Append(file.Value).Append('\0'); }
            // The result is the lower-case hex of the 32-byte digest, 64 characters long.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
        }
    }
}
