using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using forever.Goap.Authority;
using forever.RuntimeSupport;

namespace forever.Goap.Population
{
	// ── Species catalog from configuration ─────────────────────────────────
	// The population kinds are defined by a settings document instead of
	// being fixed in code. Validation rejects the document text as a whole:
	// an invalid body key, an unknown movement, habitat or roam, a kind
	// without id or a catalog without any positive weight fail the parse.
	public sealed class NpcKindCatalog
	{
		// The built-in species as settings JSON; a kind without an explicit
		// entityType uses its id.
		public const string DefaultJson = "{\n" +
			"  \"kinds\": [\n" +
			"    { \"id\": \"wanderer\", \"entityType\": \"Wanderer\", \"weight\": 50, \"brain\": \"bt\", \"speedFactor\": 0.22, \"wanderDistance\": 250 },\n" +
			"    { \"id\": \"zombie\", \"entityType\": \"Zombie\", \"bodyAsset\": \"polytope_zombie\", \"weight\": 10, \"brain\": \"bt\", \"speedFactor\": 0.16, \"wanderDistance\": 150 },\n" +
			"    { \"id\": \"plague_doctor\", \"entityType\": \"PlagueDoctor\", \"bodyAsset\": \"polytope_plague_doctor\", \"weight\": 5, \"brain\": \"bt\", \"speedFactor\": 0.20, \"wanderDistance\": 200 },\n" +
			"    { \"id\": \"priest\", \"entityType\": \"Priest\", \"bodyAsset\": \"polytope_priest\", \"weight\": 5, \"brain\": \"bt\", \"speedFactor\": 0.20, \"wanderDistance\": 200 },\n" +
			"    { \"id\": \"named\", \"entityType\": \"Named\", \"weight\": 12, \"brain\": \"bt\", \"nameFormat\": \"{name} aus der Ferne\", \"speedFactor\": 0.28, \"wanderDistance\": 400 },\n" +
			"    { \"id\": \"giant\", \"entityType\": \"Giant\", \"weight\": 4, \"brain\": \"bt\", \"nameFormat\": \"{name} der Riese\", \"scale\": 4.5, \"speedFactor\": 0.28, \"wanderDistance\": 350, \"roam\": \"world\" },\n" +
			"    { \"id\": \"dragon\", \"entityType\": \"Dragon\", \"weight\": 2, \"brain\": \"bt\", \"nameFormat\": \"{name} der Drache\", \"scale\": 4.5, \"speedFactor\": 1.0, \"wanderDistance\": 900, \"movement\": \"fly\", \"flightAltitude\": 60, \"roam\": \"world\" },\n" +
			"    { \"id\": \"trigger\", \"entityType\": \"EventTrigger\", \"weight\": 12, \"brain\": \"trigger\", \"triggerRadius\": 20, \"triggerCooldownSeconds\": 600,\n" +
			"      \"triggerMessages\": [\n" +
			"        \"Ein kalter Windhauch streift dich, obwohl sich kein Blatt bewegt.\",\n" +
			"        \"Irgendwo in der Nähe knackt ein Ast. Du bist nicht allein.\",\n" +
			"        \"Du findest alte Fußspuren, viel größer als deine eigenen.\",\n" +
			"        \"Ein fernes Grollen rollt über das Land.\",\n" +
			"        \"Für einen Moment glaubst du, leise Stimmen zu hören.\"\n" +
			"      ] }\n" +
			"  ]\n" +
			"}";

		static NpcKindCatalog defaultCatalog;

		// The built-in catalog, fail-fast at the default constants: a broken
		// default is a programming error, not a configuration problem.
		public static NpcKindCatalog Default
		{
			get
			{
				// Concurrent first reads may each parse; the results are equal, so whichever is
				// stored serves.
				return defaultCatalog ?? (defaultCatalog = Parse(DefaultJson));
			}
		}

		public List<NpcKind> Kinds = new List<NpcKind>();

		/// <summary>
		/// Returns null when no kind matches; the comparison ignores case.
		/// </summary>
		public NpcKind Find(string id)
		{
			return Kinds.FirstOrDefault(delegate (NpcKind k) { return string.Equals(k.Id, id, StringComparison.OrdinalIgnoreCase); });
		}

		// The catalog from the JSON file at path, falling back to the
		// built-in default with a note to warn when the file is missing or
		// unusable.
		public static NpcKindCatalog Load(string path, Action<string> warn = null)
		{
			// An empty path returns the default silently; only a read or parse failure reaches
			// warn.
			if (string.IsNullOrEmpty(path))
			{
				return Default;
			}
			try
			{
				// Any exception, including a FormatException from validation, falls back to the
				// default.
				return Parse(File.ReadAllText(path));
			}
			catch (Exception e)
			{
				if (warn != null)
				{
					warn("NPC kind catalog '" + path + "' not usable (" + e.Message + "); using the built-in default.");
				}
				return Default;
			}
		}

		// Reject anything but a valid catalog: a kind without id, an invalid
		// body key, an unknown movement or roam, an invalid habitat profile
		// or a catalog without any positive weight fail the whole document.
		public static NpcKindCatalog Parse(string json)
		{
			JObject document = JObject.Parse(json);
			NpcKindCatalog catalog = new NpcKindCatalog();
			JArray kindsJson = document["kinds"] as JArray;
			if (kindsJson != null)
			{
				// Entries that are not JSON objects are skipped without error.
				foreach (JObject kindJson in kindsJson.OfType<JObject>())
				{
					NpcKind kind = new NpcKind
					{
						Id = (string)kindJson["id"] ?? "",
						BodyAsset = (string)kindJson["bodyAsset"] ?? "",
						Weight = Math.Max(0.0, (double?)kindJson["weight"] ?? 0.0),
						Brain = (string)kindJson["brain"] ?? "bt",
						NameFormat = (string)kindJson["nameFormat"] ?? "{name}",
						Scale = Math.Max(0.1f, (float?)kindJson["scale"] ?? 1f),
						SpeedFactor = Math.Max(0.05f, (float?)kindJson["speedFactor"] ?? 1f),
						WanderDistance = Math.Max(0f, (float?)kindJson["wanderDistance"] ?? 0f),
						Movement = ((string)kindJson["movement"] ?? "walk").ToLowerInvariant(),
						Habitat = ((string)kindJson["habitat"] ?? "land").ToLowerInvariant(),
						SpawnHabitat = ((string)kindJson["spawnHabitat"] ?? ((string)kindJson["habitat"] == "aquatic" ? "aquatic" : "land")).ToLowerInvariant(),
						MinWaterDepth = (double?)kindJson["minWaterDepth"] ?? 0.5,
						MaxWaterDepth = (double?)kindJson["maxWaterDepth"] ?? double.PositiveInfinity,
						WaterSurfaceOffset = (double?)kindJson["waterSurfaceOffset"] ?? -0.3,
						ShoreClearance = (double?)kindJson["shoreClearance"] ?? 0.5,
						LandClearance = (double?)kindJson["landClearance"] ?? 0.2,
						AgentRadius = (double?)kindJson["agentRadius"] ?? 0.5,
						FlightAltitude = Math.Max(2f, (float?)kindJson["flightAltitude"] ?? 60f),
						Roam = ((string)kindJson["roam"] ?? "local").ToLowerInvariant(),
						Visible = (bool?)kindJson["visible"] ?? true,
						TriggerRadius = Math.Max(1f, (float?)kindJson["triggerRadius"] ?? 20f),
						TriggerCooldownSeconds = Math.Max(0f, (float?)kindJson["triggerCooldownSeconds"] ?? 300f)
					};
					// An aquatic kind without an explicit spawn habitat spawns
					// in water, whatever the spelling of its habitat.
					if (kindJson["spawnHabitat"] == null && kind.Habitat == "aquatic") kind.SpawnHabitat = "aquatic";
					if (kind.Id.Length == 0)
					{
						throw new FormatException("NPC kind without id.");
					}
					if (kind.BodyAsset.Length > 0 && !CharacterBodyAssets.IsValidKey(kind.BodyAsset))
					{
						throw new FormatException("NPC kind '" + kind.Id + "': invalid body asset key.");
					}
					if (kind.Movement != "walk" && kind.Movement != "fly")
					{
						throw new FormatException("NPC kind '" + kind.Id + "': unknown movement '" + kind.Movement + "'.");
					}
					ValidateHabitat(kind);
					if (kind.Roam != "local" && kind.Roam != "world")
					{
						throw new FormatException("NPC kind '" + kind.Id + "': unknown roam '" + kind.Roam + "'.");
					}
					// entityType is read only after validation and falls back to the id, which is
					// never empty at this point.
					kind.EntityType = (string)kindJson["entityType"] ?? kind.Id;
					JArray messages = kindJson["triggerMessages"] as JArray;
					if (messages != null)
					{
						// Null and empty messages are dropped, so the list holds only usable text.
						kind.TriggerMessages.AddRange(messages.Select(delegate (JToken m) { return (string)m ?? ""; }).Where(delegate (string m) { return m.Length > 0; }));
					}
					// A trigger brain is always invisible, whatever "visible" says.
					if (kind.Brain == "trigger")
					{
						kind.Visible = false;
					}
					if (catalog.Find(kind.Id) != null)
					{
						throw new FormatException("NPC kind '" + kind.Id + "': duplicate id.");
					}
					catalog.Kinds.Add(kind);
				}
			}
			// This also fires for a document without a kinds array or without object entries,
			// because All is true on an empty list.
			if (catalog.Kinds.All(delegate (NpcKind k) { return k.Weight <= 0.0; }))
			{
				throw new FormatException("NPC kind catalog has no kind with a weight.");
			}
			return catalog;
		}

		private static void ValidateHabitat(NpcKind kind)
		{
			bool Known(string habitat) { return habitat == "land" || habitat == "aquatic" || habitat == "amphibious"; }
			bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
			// Land and aquatic kinds must spawn in their own habitat; only an amphibious kind may
			// spawn in either. MaxWaterDepth may stay infinite but not NaN, and the surface offset
			// may not be above zero.
			if (!Known(kind.Habitat) || !Known(kind.SpawnHabitat) ||
				(kind.Habitat != "amphibious" && kind.SpawnHabitat != kind.Habitat) ||
				!Finite(kind.MinWaterDepth) || kind.MinWaterDepth <= 0 || double.IsNaN(kind.MaxWaterDepth) || kind.MaxWaterDepth < kind.MinWaterDepth ||
				!Finite(kind.WaterSurfaceOffset) || kind.WaterSurfaceOffset > 0 || !Finite(kind.ShoreClearance) || kind.ShoreClearance < 0 ||
				!Finite(kind.LandClearance) || kind.LandClearance < 0)
			{
				throw new FormatException("NPC kind '" + kind.Id + "': invalid habitat profile.");
			}
			// The agent radius must lie in (0, 32].
			if (!Finite(kind.AgentRadius) || kind.AgentRadius <= 0 || kind.AgentRadius > 32)
			{
				throw new FormatException("NPC kind '" + kind.Id + "': invalid agent radius.");
			}
		}

		// How many entities of a shared cap each kind may run, by largest
		// remainders: each kind's floor share of a total, the fractional
		// shortfall handed out by largest remainder, ties in catalog order.
		// Every kind stays in the map, also with a computed zero; the values
		// sum to the total when any kind has a weight, so the cap is exact.
		public Dictionary<string, int> Distribute(int total)
		{
			// Ids are keyed case-insensitively. Parse rejects two kinds whose ids differ only in
			// case, so the keys are unique.
			Dictionary<string, int> result = Kinds.ToDictionary(delegate (NpcKind k) { return k.Id; }, delegate (NpcKind _) { return 0; }, StringComparer.OrdinalIgnoreCase);
			double weightSum = Kinds.Sum(delegate (NpcKind k) { return k.Weight; });
			// A zero or negative cap, or no weight at all, yields the all-zero map.
			if (total <= 0 || weightSum <= 0.0)
			{
				return result;
			}

			// Turn shares into concrete individuals to populate the map.
			// Remainders decide ties deterministically, so a cap change can
			// move only the border cases instead of reshuffling every kind.
			List<Tuple<int, double, string>> remainders = new List<Tuple<int, double, string>>();
			int assigned = 0;
			for (int i = 0; i < Kinds.Count; i++)
			{
				double quantum = (double)total * Kinds[i].Weight / weightSum;
				int whole = (int)Math.Floor(quantum);
				result[Kinds[i].Id] = whole;
				assigned += whole;
				// Zero-weight kinds never enter the remainder list, so they keep zero even when
				// slots are left over.
				if (Kinds[i].Weight > 0.0)
				{
					remainders.Add(Tuple.Create(i, quantum - whole, Kinds[i].Id));
				}
			}
			// Example with the default weights (sum 100) and total 10: floors 5,1,0,0,1,0,0,1
			// assign 8. Plague_doctor and priest tie at remainder 0.5 and take the two extra slots
			// in catalog order, ahead of giant's 0.4.
			foreach (Tuple<int, double, string> remainder in remainders.OrderByDescending(delegate (Tuple<int, double, string> r) { return r.Item2; }).ThenBy(delegate (Tuple<int, double, string> r) { return r.Item1; }).Take(total - assigned))
			{
				result[remainder.Item3]++;
			}
			return result;
		}

		// The order in which a fresh stock is built: every kind appears
		// exactly 'Distribute(total)[kind]' times and the sequence is a
		// seeded Fisher-Yates shuffle of that multiset, so every prefix is
		// already a mixed sample. The same seed gives the same order, while
		// the counts always match the configured weights.
		public List<NpcKind> SpawnOrder(int total, int seed)
		{
			List<NpcKind> order = new List<NpcKind>(Math.Max(0, total));
			foreach (NpcKind kind in Kinds)
			{
				int count = Distribute(total)[kind.Id];
				for (int i = 0; i < count; i++)
				{
					order.Add(kind);
				}
			}
			var rnd = new System.Random(seed);
			// Each step swaps position i with a j in [0, i], which keeps every permutation
			// reachable.
			for (int i = order.Count - 1; i > 0; i--)
			{
				int j = rnd.Next(i + 1);
				NpcKind swap = order[i];
				order[i] = order[j];
				order[j] = swap;
			}
			return order;
		}
	}

	// ── Additive species migration ──────────────────────────────────────────
	// Every existing destination kind must remain equivalent at its original
	// position; missing source kinds are appended, and every other
	// setting/extension object is copied unchanged.
	public static class NpcSpeciesMigration
	{
		public static JObject Plan(SettingDocumentRecord existing, JObject additions, string target, string importCatalogHash, JObject localAdditions = null)
		{
			RequireRecord(existing);
			// The destination must already validate, so a failure cannot be blamed on the
			// additions.
			NpcSpeciesSettings.Parse(existing.Content); // destination itself must validate
			JObject after = JObject.Parse(existing.Content);
			JArray added = new JArray();
			Action<string, JObject> append = delegate (string catalog, JObject entries)
			{
				JArray destKinds = (JArray)after[catalog]["kinds"];
				foreach (JObject kind in (JArray)entries["kinds"])
				{
					string id = kind.Value<string>("id") ?? throw new FormatException("Missing migration kind id.");
					// Ids match case-insensitively. An id repeated within the additions finds its
					// own earlier copy, so it is appended only once.
					JObject existingKind = destKinds.OfType<JObject>().FirstOrDefault(delegate (JObject k) { return string.Equals(k.Value<string>("id"), id, StringComparison.OrdinalIgnoreCase); });
					if (existingKind != null)
					{
						// Only the body key is compared, ordinally, and a missing key on both
						// sides counts as equal. All other fields of the existing kind stay as
						// they are.
						if (!string.Equals(existingKind.Value<string>("bodyAsset"), kind.Value<string>("bodyAsset"), StringComparison.Ordinal))
						{
							throw new InvalidOperationException("Existing species uses a different body: " + id);
						}
						continue; // an existing species is kept as it stands
					}
					destKinds.Add(kind.DeepClone());
					added.Add(catalog == "npcKinds" ? id : "localMobKinds/" + id);
				}
			};
			append("npcKinds", additions);
			if (localAdditions != null) append("localMobKinds", localAdditions);
			// The compact text is what is hashed and stored as afterContent.
			string newContent = after.ToString(Newtonsoft.Json.Formatting.None);
			// The merged result must validate as a whole before it is offered as a plan.
			NpcSpeciesSettings.Parse(newContent);
			return new JObject
			{
				["format"] = "forever-npc-species-patch-v1",
				["createdAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
				["target"] = target, ["importCatalogSha256"] = importCatalogHash,
				["documentId"] = existing.Id, ["scope"] = existing.Scope, ["owner"] = existing.Owner, ["name"] = existing.Name,
				["beforeETag"] = existing.ETag, ["beforeRevision"] = existing.Revision, ["beforeHash"] = SettingsSync.Hash(existing.Content, 16384),
				["beforeContent"] = existing.Content, ["afterHash"] = SettingsSync.Hash(newContent, 16384), ["afterContent"] = newContent,
				["addedIds"] = added, ["changes"] = added.Count > 0
			};
		}

		public static void ValidateCurrent(JObject plan, SettingDocumentRecord current, string target, string expectedETag, string expectedHash)
		{
			RequireRecord(current);
			// The plan must name this document. The live ETag and content hash must equal the
			// values the caller expects, so any write since then forces a new plan.
			if (plan.Value<string>("format") != "forever-npc-species-patch-v1" ||
				plan.Value<string>("target") != target || plan.Value<string>("documentId") != current.Id ||
				!string.Equals(plan.Value<string>("name"), current.Name, StringComparison.OrdinalIgnoreCase) ||
				current.ETag != expectedETag || SettingsSync.Hash(current.Content, 16384) != expectedHash)
			{
				throw new InvalidOperationException("Settings target, ETag or content changed; prepare a new reviewed migration.");
			}
			foreach (string prefix in new[] { "before", "after" })
			{
				string content = plan.Value<string>(prefix + "Content") ?? throw new FormatException("Missing migration content.");
				// The stored contents are rehashed and reparsed, so an edited plan fails even when
				// its metadata still matches.
				if (SettingsSync.Hash(content, 16384) != plan.Value<string>(prefix + "Hash")) throw new FormatException("Migration content hash mismatch.");
				NpcSpeciesSettings.Parse(content);
			}
			JObject before = JObject.Parse(plan.Value<string>("beforeContent"));
			JObject after = JObject.Parse(plan.Value<string>("afterContent"));
			List<JToken> added = new List<JToken>();
			foreach (string catalog in new[] { "npcKinds", "localMobKinds" })
			{
				JArray b = (JArray)before[catalog]["kinds"], a = (JArray)after[catalog]["kinds"];
				// Every kind of the before document must reappear deep-equal at the same index.
				// Only a tail beyond the old count is accepted as new.
				if (a.Count < b.Count || !b.Select((kind, index) => JToken.DeepEquals(kind, a[index])).All(same => same))
					throw new InvalidOperationException("Migration must not remove, reorder or change existing species.");
				// Rebuilds the added ids with the same prefix scheme and order as Plan, so that
				// they can be matched against the stored addedIds.
				foreach (JToken extra in a.Skip(b.Count)) added.Add((catalog == "npcKinds" ? "" : "localMobKinds/") + extra.Value<string>("id"));
				((JObject)before[catalog]).Remove("kinds");
				((JObject)after[catalog]).Remove("kinds");
			}
			if (!JToken.DeepEquals(new JArray(added), plan["addedIds"])) throw new InvalidOperationException("Migration added-id metadata does not match its content.");
			// With the kinds arrays removed, whatever still differs lies outside the species lists
			// and fails the plan.
			if (!JToken.DeepEquals(before, after)) throw new InvalidOperationException("Migration must preserve all non-species settings and extensions.");
		}

		static void RequireRecord(SettingDocumentRecord record)
		{
			Guid ignored;
			// The wildcard "*" is refused because an If-Match with it would accept any version. An
			// exact ETag is required, and a null Owner fails the empty-string test.
			if (!Guid.TryParse(record.Id, out ignored) || string.IsNullOrEmpty(record.ETag) || record.ETag == "*" ||
				record.Scope != "SERVER" || record.Owner != "" || !string.Equals(record.Name, "npc-species", StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("An existing SERVER/npc-species document with exact ETag is required.");
			}
		}
	}
}
