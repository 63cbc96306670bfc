/*
 * Turns an NPC's own state into one line of German speech through a designer-editable table.
 * NpcSpeechContext holds the facts, and NpcSpeechTable is built by Parse from the built-in JSON or
 * from a file via Load. Say joins a greeting chosen by kind with the text from Describe. Describe
 * derives a family and a purpose from the goal with PlanIds.Describe, takes the first rule in
 * table order whose Matches accepts them, and fills the rule's tokens through Term lookups. Phrase
 * runs the same rule search and reports the raw substitution values next to the matched rule id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using forever.Goap.Agents;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Speech
{
    /// <summary>
    /// What an NPC knows about its own situation — the small, stable fact set the speech table
    /// reads from, so speech cannot say something the body is not doing.
    /// </summary>
    public sealed class NpcSpeechContext
    {
        /// <summary>
        /// Selects the greeting in Say and is compared with a rule's kind. Both comparisons ignore
        /// case, because Greetings uses a case-insensitive comparer and Matches uses Eq.
        /// </summary>
        public string Kind = "";          // resident | wanderer | named | giant | dragon
        public string Name = "";
        public string Activity = "";      // idle | moving | resting | stuck | working
        public string Task = "";          // eat | sleep | gather | construct | produce | wander | socialize | deposit | withdraw
        /// <summary>
        /// Looked up in Resources for {target}. For a construct task, BuildingOf also uses it as
        /// the building.
        /// </summary>
        public string TaskTarget = "";    // resource id / building id, not yet human-phrased
        public string WorksiteId = "";    // building id where the worker actually works, not just the job title
        public string Goal = "";
        public string JobId = "";
        /// <summary>
        /// Parsed by splitting at the last " x", so "Wood x3" means resource Wood, amount 3. Any
        /// non-empty value counts as carrying for the Carrying condition.
        /// </summary>
        public string Carry = "";         // "Wood x3", or ""
        public string Settlement = "";
        public float Hunger;
        /// <summary>
        /// Defaults to 1 so that a context whose energy is never set does not satisfy a maxEnergy
        /// rule such as the built-in tired row at 0.25.
        /// </summary>
        public float Energy = 1f;
        public bool Sleeping;
        public bool IsChild;
        public bool HasHome;
        public bool HasPartner;

        /// <summary>
        /// Every null string becomes "" here, because Matches, Fill and Phrase call Length,
        /// StartsWith and LastIndexOf on these fields without null checks.
        /// </summary>
        public static NpcSpeechContext FromResident(ResidentView view, string settlement)
            => new NpcSpeechContext {
                Kind = "resident", Name = view.Name ?? "", Activity = view.Activity ?? "",
                Task = view.Task ?? "", TaskTarget = view.TaskTarget ?? "", Goal = view.Goal ?? "",
                JobId = view.JobId ?? "", WorksiteId = view.WorksiteId ?? "", Carry = view.Carry ?? "",
                Settlement = settlement ?? "", Hunger = view.Hunger, Energy = view.Energy,
                Sleeping = view.Sleeping, IsChild = view.IsChild, HasHome = view.HasHome, HasPartner = view.HasPartner,
            };
    }

    /// <summary>
    /// One row of the speech table. A rule matches when every condition it names matches: the
    /// first match wins, the table is the order.
    /// </summary>
    public sealed class NpcSpeechRule
    {
        /// <summary>
        /// Describe reports it through its out parameter and Phrase reports it as "rule". Rows
        /// without an id report "".
        /// </summary>
        public string Id = "";            // stable name, reported as the matched rule
        public string Kind = "";          // match one NpcSpeechContext.Kind
        public string Task = "";
        public string Activity = "";
        public string Family = "";        // eat | sleep | work | gather | help | ... (PlanIds.Describe)
        public string GoalPrefix = "";    // match a goal root: "flee", "help/player_site"
        public string Target = "";        // resource the task is about
        public string Purpose = "";       // build | make
        /// <summary>
        /// For the nullable conditions, null means no constraint. The string conditions use the
        /// empty string for the same purpose.
        /// </summary>
        public bool? Sleeping;
        public bool? HasHome;
        public bool? IsChild;
        public bool? Carrying;
        /// <summary>
        /// Inclusive lower bound: hunger exactly equal to it still matches.
        /// </summary>
        public float? MinHunger;
        /// <summary>
        /// Inclusive upper bound: with 0.25, energy 0.25 matches and 0.26 does not.
        /// </summary>
        public float? MaxEnergy;
        public string Text = "";

        /// <summary>
        /// family and purpose are passed in so they are derived once per goal rather than once per
        /// rule. Every named condition must hold. A row that names none matches every context, so
        /// no row after it can be reached.
        /// </summary>
        public bool Matches(NpcSpeechContext c, string family, string purpose)
        {
            if (Kind.Length > 0 && !Eq(Kind, c.Kind)) return false;
            if (Task.Length > 0 && !Eq(Task, c.Task)) return false;
            if (Activity.Length > 0 && !Eq(Activity, c.Activity)) return false;
            if (Family.Length > 0 && !Eq(Family, family)) return false;
            // A plain case-insensitive prefix test, so "social/partner" also accepts any goal that
            // merely starts with those characters.
            if (GoalPrefix.Length > 0 && !c.Goal.StartsWith(GoalPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            if (Target.Length > 0 && !Eq(Target, c.TaskTarget)) return false;
            // The purpose is compared by category, not by its raw id. For example, "make_Boards"
            // gives "make", "House" gives "build", and an empty purpose gives "none", so a rule
            // can ask for "none".
            if (Purpose.Length > 0 && !Eq(Purpose, PurposeKind(purpose))) return false;
            if (Sleeping.HasValue && Sleeping.Value != c.Sleeping) return false;
            if (HasHome.HasValue && HasHome.Value != c.HasHome) return false;
            if (IsChild.HasValue && IsChild.Value != c.IsChild) return false;
            // Carrying compares against whether Carry is non-empty, not against any amount.
            if (Carrying.HasValue && Carrying.Value != (c.Carry.Length > 0)) return false;
            if (MinHunger.HasValue && c.Hunger < MinHunger.Value) return false;
            if (MaxEnergy.HasValue && c.Energy > MaxEnergy.Value) return false;
            return true;
        }

        /// <summary>
        /// Any non-empty purpose that lacks the make_ prefix counts as build. BuildingOf applies
        /// the same split when it picks the building.
        /// </summary>
        internal static string PurposeKind(string purpose)
            => purpose.Length == 0 ? "none"
                : purpose.StartsWith("make_", StringComparison.OrdinalIgnoreCase) ? "make" : "build";

        private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The NPC speech table: greeting templates per body kind and an ordered rule list over the
    /// agent's own state. Lets a designer tune what NPCs say without code changes; the JSON file
    /// is optional (the built-in default below is used otherwise).
    /// </summary>
    public sealed class NpcSpeechTable
    {
        /// <summary>The built-in table as JSON text. Tokens in text templates: {name} {job}
        /// {target} {workplace} {building} {carry} {settlement} — purely local fact substitution.</summary>
        public const string DefaultJson = @"{
  ""greeting"": ""Hallo, mein Name ist {name}."",
  ""greetings"": {
    ""named"": ""Sei gegrüßt, Reisender. Man nennt mich {name}."",
    ""giant"": ""Hrrm. Ich bin {name}."",
    ""dragon"": ""Sterblicher! Ich bin {name}.""
  },
  ""fallback"": ""Ich habe gerade nichts zu tun."",
  ""rules"": [
    { ""id"": ""sleep_home"", ""sleeping"": true, ""hasHome"": true, ""text"": ""Ich schlafe gerade zu Hause."" },
    { ""id"": ""sleep_open"", ""sleeping"": true, ""text"": ""Ich habe kein Bett und schlafe unter freiem Himmel."" },
    { ""id"": ""sleep_store"", ""goalPrefix"": ""sleep/store_carry"", ""text"": ""Ich bin müde und bringe noch {carry} ins Lager, dann gehe ich schlafen."" },
    { ""id"": ""sleep_go"", ""task"": ""sleep"", ""text"": ""Ich bin müde und gehe schlafen."" },
    { ""id"": ""eat_now"", ""family"": ""eat"", ""task"": ""eat"", ""text"": ""Ich habe Hunger und esse gerade."" },
    { ""id"": ""eat_withdraw"", ""family"": ""eat"", ""task"": ""withdraw"", ""text"": ""Ich habe Hunger und hole mir etwas zu essen aus dem Lager."" },
    { ""id"": ""eat_store_first"", ""family"": ""eat"", ""task"": ""deposit"", ""text"": ""Ich habe Hunger, bringe aber erst {carry} ins Lager."" },
    { ""id"": ""eat_search"", ""family"": ""eat"", ""text"": ""Ich habe Hunger und suche Nahrung."" },
    { ""id"": ""help_player"", ""goalPrefix"": ""help/player_site"", ""text"": ""Ich helfe in meiner Freizeit beim Bau {building} eines Fremden."" },
    { ""id"": ""construct"", ""task"": ""construct"", ""text"": ""Ich arbeite als {job} am Bau {building}."" },
    { ""id"": ""gather_build"", ""task"": ""gather"", ""purpose"": ""build"", ""text"": ""Ich hole {target} für den Bau {building}."" },
    { ""id"": ""gather_make"", ""task"": ""gather"", ""purpose"": ""make"", ""text"": ""Ich hole {target}, damit die Produktion weitergehen kann."" },
    { ""id"": ""gather_food"", ""task"": ""gather"", ""target"": ""food"", ""text"": ""Ich sammle Nahrung für unsere Vorräte."" },
    { ""id"": ""gather"", ""task"": ""gather"", ""text"": ""Ich arbeite als {job} und sammle {target}."" },
    { ""id"": ""produce"", ""task"": ""produce"", ""text"": ""Ich arbeite als {job} in {workplace}."" },
    { ""id"": ""deposit_work"", ""task"": ""deposit"", ""family"": ""work"", ""text"": ""Ich bringe {carry} ins Lager."" },
    { ""id"": ""deposit"", ""task"": ""deposit"", ""text"": ""Ich räume {carry} ins Lager."" },
    { ""id"": ""withdraw"", ""task"": ""withdraw"", ""text"": ""Ich hole {target} aus dem Lager."" },
    { ""id"": ""social_partner"", ""task"": ""socialize"", ""goalPrefix"": ""social/partner"", ""text"": ""Ich verbringe Zeit mit meinem Partner."" },
    { ""id"": ""social_find"", ""task"": ""socialize"", ""goalPrefix"": ""social/find_partner"", ""text"": ""Ich suche Gesellschaft und vielleicht einen Partner."" },
    { ""id"": ""social"", ""task"": ""socialize"", ""text"": ""Ich verbringe Zeit mit anderen."" },
    { ""id"": ""migrate"", ""goalPrefix"": ""wander/migrate"", ""text"": ""Ich habe kein Zuhause und ziehe durch die Lande."" },
    { ""id"": ""flee"", ""family"": ""flee"", ""text"": ""Ich fürchte mich und fliehe vor {target}."" },
    { ""id"": ""stroll"", ""task"": ""wander"", ""text"": ""Ich habe frei und gehe spazieren."" },
    { ""id"": ""hungry"", ""kind"": ""resident"", ""minHunger"": 0.6, ""text"": ""Ich habe Hunger."" },
    { ""id"": ""tired"", ""kind"": ""resident"", ""maxEnergy"": 0.25, ""text"": ""Ich bin müde."" },
    { ""id"": ""resident_idle"", ""kind"": ""resident"", ""text"": ""Ich überlege gerade, was ich als Nächstes tue."" },
    { ""id"": ""wanderer_rest"", ""kind"": ""wanderer"", ""activity"": ""resting"", ""text"": ""Ich ruhe mich ein wenig aus."" },
    { ""id"": ""wanderer_lost"", ""kind"": ""wanderer"", ""activity"": ""stuck"", ""text"": ""Ich habe mich verlaufen und suche einen Weg."" },
    { ""id"": ""wanderer_work"", ""kind"": ""wanderer"", ""activity"": ""working"", ""text"": ""Ich kümmere mich um meine Arbeit."" },
    { ""id"": ""wanderer"", ""kind"": ""wanderer"", ""text"": ""Ich habe nichts zu tun und bin am Wandern."" },
    { ""id"": ""named_rest"", ""kind"": ""named"", ""activity"": ""resting"", ""text"": ""Ich raste und schreibe meine Reisen auf."" },
    { ""id"": ""named"", ""kind"": ""named"", ""text"": ""Ich bin auf Reisen und sammle Geschichten aus allen Städten."" },
    { ""id"": ""giant_rest"", ""kind"": ""giant"", ""activity"": ""resting"", ""text"": ""Ich ruhe meine müden Knochen aus. Stör mich nicht."" },
    { ""id"": ""giant"", ""kind"": ""giant"", ""text"": ""Ich stapfe durch mein Land und suche einen ruhigen Berg."" },
    { ""id"": ""dragon_rest"", ""kind"": ""dragon"", ""activity"": ""resting"", ""text"": ""Ich bewache meinen Hort. Komm nicht näher."" },
    { ""id"": ""dragon"", ""kind"": ""dragon"", ""text"": ""Ich ziehe meine Kreise über diesem Land. Hüte dich."" }
  ],
  ""resources"": {
    ""*"": ""etwas"", ""food"": ""Nahrung"", ""Wood"": ""Holz"", ""Boards"": ""Bretter"", ""Iron"": ""Eisen"", ""IronOre"": ""Eisenerz"", ""Coal"": ""Kohle"",
    ""Charcoal"": ""Holzkohle"", ""SmithHammer"": ""einen Schmiedehammer"", ""PrimitiveSmithHammer"": ""einen einfachen Schmiedehammer"", ""Nails"": ""Nägel"",
    ""Hemp"": ""Hanf"", ""HempFiber"": ""Hanffasern"", ""Rope"": ""Seile"", ""LinenCloth"": ""Leinen"", ""CopperOre"": ""Kupfererz"", ""Copper"": ""Kupfer"",
    ""TinOre"": ""Zinnerz"", ""Tin"": ""Zinn"", ""Bronze"": ""Bronze"", ""Canvas"": ""Segeltuch"", ""Salt"": ""Salz"", ""Herb"": ""Kräuter"",
    ""Vegetable"": ""Gemüse"", ""HeartyMeal"": ""eine deftige Mahlzeit"", ""Apple"": ""Äpfel"", ""Cherry"": ""Kirschen"", ""Water"": ""Wasser"", ""Branch"": ""Äste"", ""Torch"": ""Fackeln"", ""Campfire"": ""Lagerfeuer"", ""Bamboo"": ""Bambus"", ""Berries"": ""Beeren"", ""Mushroom"": ""Pilze"",
    ""dragon"": ""dem Drachen"", ""giant"": ""dem Riesen"", ""player"": ""dem Fremden"",
    ""Grain"": ""Getreide"", ""Flour"": ""Mehl"", ""Bread"": ""Brot"", ""Stone"": ""Steine"",
    ""PlantFiber"": ""Pflanzenfasern"", ""PrimitiveRope"": ""einfaches Seil"", ""StoneBlade"": ""eine Steinklinge"",
    ""PrimitiveStoneAxe"": ""eine primitive Steinaxt"", ""PrimitiveStoneHammer"": ""einen primitiven Steinhammer"",
    ""IronHelmet"": ""einen Eisenhelm"", ""IronSword"": ""ein Eisenschwert"", ""Bow"": ""einen Bogen"", ""Arrows"": ""Pfeile"",
    ""WoodenShield"": ""einen Holzschild"", ""IronShield"": ""einen Eisenschild"", ""IronChestplate"": ""einen Eisenharnisch"",
    ""IronGreaves"": ""Beinschienen"", ""Spear"": ""einen Speer"", ""IronAxe"": ""eine Eisenaxt"", ""BronzeAxe"": ""eine Bronzeaxt"",
    ""BronzeSpear"": ""einen Bronzespeer"", ""BronzeShield"": ""einen Bronzeschild"", ""Chainmail"": ""ein Kettenhemd"", ""LightArmor"": ""eine leichte Rüstung""
  },
  ""buildings"": {
    ""*"": ""eines Gebäudes"", ""House"": ""eines Hauses"", ""Farm"": ""eines Hofes"", ""FarmField"": ""eines Feldes"", ""Sawmill"": ""eines Sägewerks"",
    ""IronSmelter"": ""einer Eisenschmelze"", ""BronzeForge"": ""einer Bronzeschmiede"", ""CharcoalKiln"": ""eines Köhlerofens"",
    ""ToolWorkshop"": ""einer Werkzeugschmiede"", ""WeaverWorkshop"": ""einer Weberei"", ""FletcherWorkshop"": ""einer Pfeilmacherei"",
    ""WeaponWorkshop"": ""einer Waffenschmiede"", ""ArmorWorkshop"": ""einer Rüstungsschmiede"", ""Barracks"": ""einer Kaserne"",
    ""TownCenter"": ""des Stadtzentrums"", ""Well"": ""eines Brunnens"", ""WaterTank"": ""eines Wasserspeichers"", ""Mill"": ""einer Mühle"", ""WoodWorkbench"": ""einer Holzwerkbank"", ""Marketplace"": ""eines Marktplatzes"", ""Hut"": ""einer Hütte"", ""HandQuern"": ""einer Handmühle"", ""Bloomery"": ""eines Rennofens"",
    ""Bakery"": ""einer Bäckerei"", ""Cookhouse"": ""einer Garküche"", ""Mine"": ""einer Mine"", ""HempFarm"": ""eines Hanfhofes"",
    ""VegetableFarm"": ""eines Gemüsehofes"", ""WoodCrate"": ""eines Holzlagers"", ""FruitCrate"": ""eines Vorratslagers"",
    ""AppleCrate"": ""eines Apfellagers"", ""IronCrate"": ""eines Eisenlagers"", ""HempField"": ""eines Hanffeldes"", ""VegetableField"": ""eines Gemüsebeetes"",
    ""CoalMine"": ""einer Kohlemine"", ""CopperMine"": ""einer Kupfermine"", ""TinMine"": ""einer Zinnmine"", ""SaltDeposit"": ""einer Salzsiederei"",
    ""HerbPatch"": ""eines Kräuterbeetes"", ""Tree"": ""eines Baumes"", ""AppleTree"": ""eines Apfelbaums"", ""CherryTree"": ""eines Kirschbaums"",
    ""AppleFruit"": ""eines Apfels"", ""CherryFruit"": ""einer Kirsche"", ""WildAppleFruit"": ""eines Wildapfels"", ""WildCherryFruit"": ""einer Wildkirsche"",
    ""GreenCity"": ""der grünen Stadt"", ""RedCity"": ""der roten Stadt"", ""YellowCity"": ""der gelben Stadt""
  },
  ""jobs"": {
    ""helper"": ""Helfer"", ""builder"": ""Baumeister"", ""farmer"": ""Bauer"", ""wood_cutter"": ""Holzfäller"", ""sawyer"": ""Säger"", ""miner"": ""Bergmann"",
    ""smelter"": ""Schmelzer"", ""coal_miner"": ""Kohlenhauer"", ""charcoal_burner"": ""Köhler"", ""copper_miner"": ""Kupferhauer"", ""tin_miner"": ""Zinnhauer"",
    ""salt_harvester"": ""Salzsieder"", ""herbalist"": ""Kräutersammler"", ""vegetable_grower"": ""Gemüsebauer"", ""bronzesmith"": ""Bronzeschmied"",
    ""cook"": ""Koch"", ""toolmaker"": ""Werkzeugmacher"", ""weaponsmith"": ""Waffenschmied"", ""armorer"": ""Rüstungsschmied"", ""weaver"": ""Weber"",
    ""fletcher"": ""Pfeilmacher"", ""soldier"": ""Soldat"", ""well_keeper"": ""Brunnenwart"", ""field_worker"": ""Feldarbeiter"", ""miller"": ""Müller"", ""baker"": ""Bäcker"", ""settler"": ""Siedler"", ""merchant"": ""Händler"", ""trader"": ""Fernhändler""
  }
}";

        /// <summary>
        /// These defaults survive only when a parsed table omits "greeting" or "fallback".
        /// </summary>
        public string Greeting = "Hallo, mein Name ist {name}.";
        /// <summary>
        /// The dictionaries ignore case, so a lookup of "wood" finds the "Wood" entry.
        /// </summary>
        public Dictionary<string, string> Greetings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<NpcSpeechRule> Rules = new List<NpcSpeechRule>();
        public string Fallback = "Ich habe gerade nichts zu tun.";
        public Dictionary<string, string> Resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Buildings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Jobs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parsed on first access and then reused. Every fallback from Load returns this same
        /// instance.
        /// </summary>
        private static NpcSpeechTable defaultTable;
        public static NpcSpeechTable Default => defaultTable ?? (defaultTable = Parse(DefaultJson));

        /// <summary>Loads a table file. Anything unreadable or malformed falls back to the
        /// built-in default — bad designer JSON must never break the simulation.</summary>
        public static NpcSpeechTable Load(string path, System.Action<string> warn = null)
        {
            // A null or empty path returns the default without touching the disk and without
            // warning.
            if (string.IsNullOrEmpty(path)) return Default;
            // Read failures, malformed JSON, a root that is not an object, and values that cannot
            // be cast to their expected type all land in this catch.
            try { return Parse(File.ReadAllText(path)); }
            catch (Exception ex)
            {
                warn?.Invoke($"NPC speech table '{path}' not usable ({ex.Message}); using the built-in default.");
                return Default;
            }
        }

        public static NpcSpeechTable Parse(string json)
        {
            var root = JObject.Parse(json);
            var t = new NpcSpeechTable();
            // A missing key casts to null, so the class default remains.
            t.Greeting = (string)root["greeting"] ?? t.Greeting;
            t.Fallback = (string)root["fallback"] ?? t.Fallback;
            // A fresh table starts with empty dictionaries, and a file section is not merged with
            // the built-in one. A file that omits "resources", for example, leaves Term to fall
            // back to raw ids with underscores turned into spaces.
            Fill(t.Greetings, root["greetings"]);
            Fill(t.Resources, root["resources"]);
            Fill(t.Buildings, root["buildings"]);
            Fill(t.Jobs, root["jobs"]);
            // A "rules" value that is not an array is ignored. Non-object entries are skipped, and
            // the surviving rows keep file order, which is their matching priority.
            if (root["rules"] is JArray rules)
            {
                foreach (var j in rules.OfType<JObject>())
                {
                    t.Rules.Add(new NpcSpeechRule {
                        Id = Str(j, "id"), Kind = Str(j, "kind"), Task = Str(j, "task"), Activity = Str(j, "activity"),
                        Family = Str(j, "family"), GoalPrefix = Str(j, "goalPrefix"), Target = Str(j, "target"), Purpose = Str(j, "purpose"),
                        Sleeping = (bool?)j["sleeping"], HasHome = (bool?)j["hasHome"], IsChild = (bool?)j["isChild"], Carrying = (bool?)j["carrying"],
                        MinHunger = (float?)j["minHunger"], MaxEnergy = (float?)j["maxEnergy"], Text = Str(j, "text"),
                    });
                }
            }
            return t;
        }

        /// <summary>The full speech line: the kind greeting (resident/wanderer templates say their
        /// name, named/giant/dragon their title), then what the agent is doing.</summary>
        public string Say(NpcSpeechContext context)
        {
            // An entry for the kind wins. "dragon" uses its own template, while "resident" has no
            // built-in entry and gets the generic Greeting.
            var prefix = Greetings.TryGetValue(context.Kind ?? "", out var g) ? g : Greeting;
            var action = Describe(context, out _);
            // The greeting is filled with an empty purpose, so {building} in a greeting resolves
            // only through a construct task. Trim removes the joining space when either part is
            // empty.
            return (Fill(prefix, context, "") + " " + action).Trim();
        }

        /// <summary>The named substitution values speech used for this agent — structured facts
        /// next to the matched rule.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> Phrase(NpcSpeechContext context)
        {
            // Repeats the first-match search of Describe so the reported rule agrees with what Say
            // speaks, but every value below stays a raw id instead of a German term.
            var (family, purpose) = PlanIds.Describe(context.Goal);
            var ruleId = Rules.FirstOrDefault(r => r.Matches(context, family, purpose))?.Id ?? "fallback";
            var carry = context.Carry;
            var amount = "";
            // "Wood x3" splits into carry "Wood" and amount "3". Without " x" the whole string
            // stays as carry and amount is "".
            var n = carry.LastIndexOf(" x", StringComparison.Ordinal);
            if (n >= 0) { amount = carry.Substring(n + 2); carry = carry.Substring(0, n); }
            return new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("rule", ruleId),
                new KeyValuePair<string, string>("greeting", context.Kind ?? ""),
                new KeyValuePair<string, string>("name", context.Name),
                new KeyValuePair<string, string>("job", context.JobId),
                new KeyValuePair<string, string>("target", context.TaskTarget),
                new KeyValuePair<string, string>("building", BuildingOf(context, purpose)),
                new KeyValuePair<string, string>("workplace", context.WorksiteId),
                new KeyValuePair<string, string>("carry", carry),
                new KeyValuePair<string, string>("amount", amount),
                new KeyValuePair<string, string>("settlement", context.Settlement),
            };
        }

        /// <summary>The building the speech refers to: a build goal names its own object, and the
        /// construct task's target is the worksite.</summary>
        private static string BuildingOf(NpcSpeechContext c, string purpose)
        {
            // A build-type purpose names the object directly. For example, purpose "House" yields
            // "House", while "make_Boards" or an empty purpose falls through to the construct
            // check.
            if (purpose.Length > 0 && !purpose.StartsWith("make_", StringComparison.OrdinalIgnoreCase))
                return purpose;
            // Outside a construct task this is "", which Term then turns into the "*" entry of
            // Buildings.
            return string.Equals(c.Task, "construct", StringComparison.OrdinalIgnoreCase) ? c.TaskTarget : "";
        }

        /// <summary>First matching rule's text, template-filled. <paramref name="ruleId"/> reports
        /// which row answered, or "fallback".</summary>
        public string Describe(NpcSpeechContext context, out string ruleId)
        {
            // Rules are tried in list order. The first match supplies both the text and ruleId,
            // and later matches are never considered.
            var (family, purpose) = PlanIds.Describe(context.Goal);
            foreach (var rule in Rules)
            {
                if (!rule.Matches(context, family, purpose)) continue;
                ruleId = rule.Id;
                return Fill(rule.Text, context, purpose);
            }
            // Reached when no row matches, including when the table has no rules at all.
            ruleId = "fallback";
            return Fill(Fallback, context, purpose);
        }

        private string Fill(string template, NpcSpeechContext c, string purpose)
        {
            // A template without '{' has no tokens, so it is returned without computing the
            // building or performing any replacements.
            if (template.IndexOf('{') < 0) return template;
            var building = BuildingOf(c, purpose);
            return template
                .Replace("{name}", c.Name.Length > 0 ? c.Name : "unbekannt")
                .Replace("{job}", Term(Jobs, c.JobId.Length > 0 ? c.JobId : "helper"))
                .Replace("{target}", Term(Resources, c.TaskTarget))
                .Replace("{building}", Term(Buildings, building))
                .Replace("{workplace}", c.WorksiteId.Length > 0 ? Term(Buildings, c.WorksiteId) : "meinem Betrieb")
                .Replace("{carry}", CarryText(c.Carry))
                .Replace("{settlement}", c.Settlement);
        }

        /// <summary>Live inventory payload, e.g. "Wood x3" -> "3× Holz". Never a bare resource key:
        /// speech is German prose for the player, not internal diagnostics.</summary>
        private string CarryText(string carry)
        {
            // Nothing carried becomes Term of "", which is the "*" resource entry, or "etwas" when
            // that entry is missing.
            if (carry.Length == 0) return Term(Resources, "");
            var n = carry.LastIndexOf(" x", StringComparison.Ordinal);
            if (n < 0) return Term(Resources, carry);
            // A quantity of 1 or less, or a suffix that is not an integer, drops the amount. "Wood
            // x1" gives "Holz", and "Wood xy" gives Term("Wood").
            if (!int.TryParse(carry.Substring(n + 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var qty)
                || qty <= 1) return Term(Resources, carry.Substring(0, n));
            // Example: "Wood x3" gives n at the " x", qty 3 and the result "3× Holz". The
            // invariant culture keeps the digits stable across locales.
            return qty.ToString(CultureInfo.InvariantCulture) + "× " + Term(Resources, carry.Substring(0, n));
        }

        private static string Term(Dictionary<string, string> terms, string id)
        {
            // A known id returns its German term directly, and case is ignored through the
            // dictionary comparer.
            if (terms.TryGetValue(id ?? "", out var german)) return german;
            // An unknown non-empty id is shown with underscores turned into spaces, so
            // "wood_cutter" without a Jobs entry reads "wood cutter". An empty id uses the "*"
            // entry, or "etwas" when that is missing.
            return string.IsNullOrEmpty(id) ? (terms.TryGetValue("*", out var generic) ? generic : "etwas") : id.Replace('_', ' ');
        }

        private static void Fill(Dictionary<string, string> target, JToken token)
        {
            // A section that is absent or is not an object leaves the dictionary unchanged.
            if (!(token is JObject obj)) return;
            // Later keys overwrite earlier ones, and a JSON null becomes "". A nested object or
            // array value throws on the string cast, which Load catches.
            foreach (var p in obj.Properties()) target[p.Name] = (string)p.Value ?? "";
        }

        /// <summary>
        /// Missing or null fields read as "", the "no condition" value for the string fields of a
        /// rule.
        /// </summary>
        private static string Str(JObject o, string name) => (string)o[name] ?? "";
    }
}
