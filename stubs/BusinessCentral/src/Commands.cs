// Stand-in for the business logic of the Business Central API that the server's stores call:
// the command sets whose POST answers a receipt computed from the stored data (resourceHarvests,
// itemConsumes, itemExchanges, inventoryMoves, itemGrants, itemTransfers, simulation commands
// and testScenarios), the rules of the character and settings tables, and the bound actions
// Microsoft.NAV.wipe, checkpointClock, applyUserDefaults and cleanupTestScenario.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace forever.Stubs.BusinessCentral;

/// <summary>
/// Commands works out what POST, PATCH and bound-action calls do to an EntityStore's rows for each
/// company. Create picks a receipt handler by the set's group and name. It answers 400 when a key
/// field is missing and 409 when that key is already stored; otherwise it inserts whatever the
/// handler returns. New characters are counted against their account's limit before they are
/// inserted. All receipt handlers except Scenario settle a reason code first and change rows only
/// when that code is empty; Receipt then copies the body and adds succeeded, reasonCode and
/// completedAt. The handlers share the inventory helpers: Stock filters rows by container, Take
/// draws a quantity across matching rows and deletes any row left at zero or below, and Put adds to
/// an existing row for the item or inserts a new one. Patch raises a settings document's revision
/// and refuses character renames, and ApplyUserDefaults calls it before copying each document's
/// fields.
/// </summary>
internal sealed class Commands
{
    private static readonly SetDefinition Inventory = EntityStore.Set("inventory", "inventory");
    private readonly EntityStore store;

    public Commands(EntityStore store) => this.store = store;

    private static string S(JsonObject row, string field) => row[field] is JsonNode value ? Field.Text(value) : "";
    private static decimal N(JsonObject row, string field) => Field.Number(row[field]) ?? 0;
    private static bool B(JsonObject row, string field) => row[field] is JsonValue value && value.TryGetValue(out bool flag) && flag;
    private static Guid G(JsonObject row, string field) => Guid.TryParse(S(row, field), out var id) ? id : Guid.Empty;
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    private static double Distance(JsonObject body, string a, string b) =>
        Math.Sqrt(new[] { "X", "Y", "Z" }.Sum(axis => Math.Pow((double)(N(body, a + axis) - N(body, b + axis)), 2)));

    /// <summary>A receipt POST answers 409 for a known command id, else computes its answer; a
    /// character needs its account and room under the account's limit.</summary>
    public JsonObject Create(string company, SetDefinition set, JsonObject body)
    {
        Func<string, JsonObject, JsonObject>? receipt = (set.Group + "/" + set.Name) switch
        {
            "world/resourceHarvests" => Harvest, "world/itemConsumes" => Consume, "world/itemExchanges" => Exchange,
            "world/inventoryMoves" => Move, "world/itemGrants" => Grant, "world/itemTransfers" => Transfer,
            "simulation/commands" => Command, "simulation/testScenarios" => Scenario, _ => null
        };
        if (receipt != null)
        {
            if (set.Keys.Any(k => body[k] == null)) throw new ODataException(400, "BadRequest", "A command needs its " + set.Keys[0] + ".");
            if (store.Find(company, set, EntityStore.KeyOf(set, body)) != null)
                throw new ODataException(409, "Internal_EntityWithSameKeyExists", "The command was already recorded.");
            body = receipt(company, body);
        }
        if (set.Name == "playerCharacters")
        {
            var account = store.Find(company, EntityStore.Set("world", "playerAccounts"), S(body, "accountName").ToLowerInvariant())
                ?? throw new ODataException(400, "BadRequest", "The account does not exist.");
            int count = store.Rows(company, set).Values.Count(c => Same(S(c, "accountName"), S(account, "playerName")));
            // A legacy character may only be the first; others stop at the account's limit.
            if (B(body, "legacyDefault") ? count > 0 : count >= N(account, "effectiveCharacterLimit"))
                throw new ODataException(409, "character_limit", "The account has no room for this character.");
            body["createdAt"] = Now();
        }
        return store.Insert(company, set, body);
    }

    /// <summary>Settings documents count their revisions; a character is renamed only while it
    /// still carries its account's name, and never to that name.</summary>
    public void Patch(string company, SetDefinition set, JsonObject row, JsonObject body)
    {
        if (set.Name == "settingDocuments") row["revision"] = N(row, "revision") + 1;
        if (set.Name == "playerCharacters" && body["displayName"] != null
            && (!Same(S(row, "displayName"), S(row, "accountName")) || Same(S(body, "displayName"), S(row, "accountName"))))
            throw new ODataException(409, "character_rename_refused", "Only a character named after its account can be renamed.");
    }

    public JsonNode? Action(string company, SetDefinition set, string action, JsonObject row, JsonObject body)
    {
        switch (set.Name + "/" + action)
        {
            case "worldSettings/Microsoft.NAV.wipe":
                // The world's durable state goes; accounts, settings, feedback and logs stay.
                int removed = 0;
                foreach (string name in new[] { "agentSettlements", "agentBuildings", "agentResidents", "agentActionStates",
                    "agentWorldStates", "agentCommandReceipts", "resourceDeltas", "resourceRevisions" })
                {
                    var rows = store.Rows(company, EntityStore.Set("world", name));
                    removed += rows.Count;
                    rows.Clear();
                }
                row["wipeGeneration"] = N(row, "wipeGeneration") + 1;
                row["previousRadius"] = row["radius"]?.DeepClone();
                row["lastWipeRecords"] = removed;
                break;
            case "worldSettings/Microsoft.NAV.checkpointClock":
                if (N(body, "expectedWipeGeneration") != N(row, "wipeGeneration"))
                    throw new ODataException(409, "wipe_generation_changed", "The world was wiped since this clock was read.");
                row["clockState"] = S(body, "state");
                row["clockWipeGeneration"] = N(row, "wipeGeneration");
                break;
            case "settingDocuments/Microsoft.NAV.applyUserDefaults":
                ApplyUserDefaults(company, set, row, JsonNode.Parse(S(body, "request"))!.AsObject());
                return null;
            case "actors/Microsoft.NAV.cleanupTestScenario":
                CleanupScenario(company, G(row, "scenarioId"));
                return null;
            default:
                throw new ODataException(404, "BadRequest_MethodNotFound", "No action " + action + " on " + set.Name + ".");
        }
        store.Touch(row);
        return null;
    }

    /// <summary>Writes the user's graphics and ui (on accept) and the acknowledgement at once,
    /// provided the defaults and each user document still have the revisions the request read.</summary>
    private void ApplyUserDefaults(string company, SetDefinition set, JsonObject defaults, JsonObject request)
    {
        if (N(request, "defaultsRevision") != N(defaults, "revision") || S(request, "defaultsContent") != S(defaults, "contentJson"))
            throw new ODataException(409, "defaults_changed", "The published defaults changed.");
        string owner = S(request, "owner");
        var documents = (S(request, "decision") == "accept" ? new[] { "graphics", "ui", "defaults_ack" } : new[] { "defaults_ack" })
            .Select(name => (Name: name, Prefix: name == "defaults_ack" ? "ack" : name,
                Row: store.Rows(company, set).Values.FirstOrDefault(r => Same(S(r, "scope"), "USER") && Same(S(r, "owner"), owner) && Same(S(r, "name"), name))))
            .ToList();
        if (documents.Any(d => (d.Row == null ? 0 : N(d.Row, "revision")) != N(request, d.Prefix + "Revision")))
            throw new ODataException(409, "user_document_changed", "A user settings document changed.");
        foreach (var (name, prefix, row) in documents)
        {
            var content = new JsonObject { ["contentJson"] = S(request, prefix + "Content"), ["contentHash"] = S(request, prefix + "Hash"), ["changedBy"] = owner };
            if (row == null)
            {
                content["scope"] = "USER"; content["owner"] = owner; content["name"] = name;
                store.Insert(company, set, content);
                continue;
            }
            Patch(company, set, row, content);
            foreach (var field in content) row[field.Key] = field.Value!.DeepClone();
            store.Touch(row);
        }
    }

    private static JsonObject Receipt(JsonObject body, string reason)
    {
        var receipt = body.DeepClone().AsObject();
        receipt["succeeded"] = reason.Length == 0;
        receipt["reasonCode"] = reason.Length == 0 ? "ok" : reason;
        receipt["completedAt"] = Now();
        return receipt;
    }

    // ---------------------------------------------------------------- inventory rows ---

    private static Func<JsonObject, bool> Named(string name) => row => Same(S(row, "itemName"), name);

    private static Func<JsonObject, bool> Entity(Guid item) => row => G(row, "entityId") == item;

    private List<JsonObject> Stock(string company, Guid container, Func<JsonObject, bool>? match = null) =>
        store.Rows(company, Inventory).Values.Where(r => G(r, "containerId") == container && (match == null || match(r))).ToList();

    private int Count(string company, Guid container, Func<JsonObject, bool> match) =>
        Stock(company, container, match).Sum(r => (int)N(r, "quantity"));

    private void Take(string company, JsonObject row, int quantity)
    {
        int left = (int)N(row, "quantity") - quantity;
        if (left > 0) { row["quantity"] = left; store.Touch(row); }
        else store.Delete(company, Inventory, EntityStore.KeyOf(Inventory, row));
    }

    private void Take(string company, Guid container, Func<JsonObject, bool> match, int quantity)
    {
        foreach (var row in Stock(company, container, match))
        {
            int part = Math.Min(quantity, (int)N(row, "quantity"));
            Take(company, row, part);
            quantity -= part;
        }
    }

    private void Put(string company, Guid container, Guid item, string name, int quantity)
    {
        var row = Stock(company, container, Entity(item)).FirstOrDefault();
        if (row != null) { row["quantity"] = N(row, "quantity") + quantity; store.Touch(row); return; }
        store.Insert(company, Inventory, new JsonObject { ["containerId"] = container.ToString("D"), ["entityId"] = item.ToString("D"),
            ["entityType"] = "Item", ["itemName"] = name, ["quantity"] = quantity });
    }

    /// <summary>The item master row of a name, made on first use.</summary>
    private Guid ItemId(string company, string name, string category = "")
    {
        var items = EntityStore.Set("inventory", "items");
        var row = store.Find(company, items, name.ToLowerInvariant())
            ?? store.Insert(company, items, new JsonObject { ["name"] = name, ["category"] = category, ["id"] = Guid.NewGuid().ToString("D") });
        return G(row, "id");
    }

    private static Dictionary<string, int> Decode(string text) =>
        text.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='))
            .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(p => int.Parse(p[1], CultureInfo.InvariantCulture)), StringComparer.OrdinalIgnoreCase);

    // -------------------------------------------------------------------- receipts ---

    /// <summary>Removes one natural resource: the source must stand (no Removed delta) and, from
    /// contract 3, be at the expected revision. Success writes the Removed delta, advances the
    /// source revision and puts the item into the container, if one is named.</summary>
    private JsonObject Harvest(string company, JsonObject body)
    {
        var deltas = EntityStore.Set("world", "resourceDeltas");
        var revisions = EntityStore.Set("world", "resourceRevisions");
        string source = EntityStore.KeyOf(revisions, body);
        var revisionRow = store.Find(company, revisions, source);
        decimal before = revisionRow == null ? 0 : N(revisionRow, "revision");
        var present = store.Rows(company, deltas).Values.Where(d => EntityStore.KeyOf(revisions, d) == source).ToList();
        Guid deltaId = G(body, "expectedDeltaId") is var expected && expected != Guid.Empty ? expected : Guid.NewGuid();
        string reason = N(body, "contractVersion") >= 3 && N(body, "expectedSourceRevision") != before ? "source_revision_conflict"
            : present.Any(d => !Same(S(d, "state"), "Planted")) ? "source_missing"
            : store.Find(company, deltas, deltaId.ToString("D")) is JsonObject other && !present.Contains(other) ? "delta_conflict" : "";
        var receipt = Receipt(body, reason);
        receipt["itemId"] = ""; receipt["deltaId"] = "";
        receipt["sourceRevisionBefore"] = before; receipt["sourceRevisionAfter"] = before;
        if (reason.Length > 0) return receipt;
        foreach (var planted in present) store.Delete(company, deltas, EntityStore.KeyOf(deltas, planted));
        var delta = new JsonObject { ["id"] = deltaId.ToString("D"), ["state"] = "Removed", ["scale"] = 0, ["plantedAt"] = 0, ["matureAt"] = 0 };
        foreach (string field in new[] { "worldSeed", "cellKey", "layer", "instanceIndex", "species", "positionX", "positionY", "positionZ", "respawnAt" })
            delta[field] = body[field]?.DeepClone();
        store.Insert(company, deltas, delta);
        if (revisionRow == null)
            store.Insert(company, revisions, new JsonObject { ["worldSeed"] = body["worldSeed"]?.DeepClone(), ["cellKey"] = S(body, "cellKey"),
                ["layer"] = body["layer"]?.DeepClone(), ["instanceIndex"] = body["instanceIndex"]?.DeepClone(), ["revision"] = 1 });
        else { revisionRow["revision"] = before + 1; store.Touch(revisionRow); }
        Guid container = G(body, "containerId");
        if (container != Guid.Empty)
        {
            Guid item = ItemId(company, S(body, "itemName"), S(body, "itemCategory"));
            Put(company, container, item, S(body, "itemName"), (int)N(body, "quantity"));
            receipt["itemId"] = item.ToString("D");
        }
        receipt["deltaId"] = deltaId.ToString("D");
        receipt["sourceRevisionAfter"] = before + 1;
        return receipt;
    }

    /// <summary>Takes the required items when the container holds them and every tool.</summary>
    private JsonObject Consume(string company, JsonObject body)
    {
        Guid container = G(body, "containerId");
        var items = Decode(S(body, "requiredItems"));
        string reason = S(body, "requiredTools").Split(';', StringSplitOptions.RemoveEmptyEntries).Any(t => Count(company, container, Named(t)) < 1) ? "missing_tools"
            : items.Any(i => Count(company, container, Named(i.Key)) < i.Value) ? "missing_items" : "";
        if (reason.Length == 0) foreach (var item in items) Take(company, container, Named(item.Key), item.Value);
        var receipt = Receipt(body, reason);
        receipt["consumed"] = reason.Length == 0 ? S(body, "requiredItems") : "";
        return receipt;
    }

    /// <summary>Takes the given items, then puts the taken-in items, when all given are there.</summary>
    private JsonObject Exchange(string company, JsonObject body)
    {
        Guid container = G(body, "containerId");
        var give = Decode(S(body, "giveItems"));
        string reason = give.Any(i => Count(company, container, Named(i.Key)) < i.Value) ? "missing_items" : "";
        if (reason.Length == 0)
        {
            foreach (var item in give) Take(company, container, Named(item.Key), item.Value);
            foreach (var item in Decode(S(body, "takeItems"))) Put(company, container, ItemId(company, item.Key), item.Key, item.Value);
        }
        return Receipt(body, reason);
    }

    /// <summary>A character's hand container for a slot, registered on first equip.</summary>
    private Guid Hand(string company, Guid owner, string slot, bool create)
    {
        string name = slot == "main_hand" ? "RightHand" : slot == "off_hand" ? "LeftHand" : "";
        if (name.Length == 0) return Guid.Empty;
        var set = EntityStore.Set("world", "itemContainers");
        var row = store.Rows(company, set).Values.FirstOrDefault(r => G(r, "ownerId") == owner && S(r, "kind") == "Hand" && S(r, "slot") == name);
        if (row == null && create)
            row = store.Insert(company, set, new JsonObject { ["containerId"] = Guid.NewGuid().ToString("D"), ["ownerId"] = owner.ToString("D"), ["kind"] = "Hand", ["slot"] = name });
        return row == null ? Guid.Empty : G(row, "containerId");
    }

    /// <summary>Moves between the backpack (the character), a chest or ground pile and the hands:
    /// transfer and drop move part of one entry (drop's entry -1 means any of the expected item),
    /// pickup takes the whole pile, equip fills an empty hand, unequip empties one.</summary>
    private JsonObject Move(string company, JsonObject body)
    {
        string action = S(body, "action"), expected = S(body, "expectedItemKey");
        Guid character = G(body, "characterId"), chest = G(body, "chestId");
        int quantity = (int)N(body, "quantity"), entry = (int)N(body, "entryNo");
        bool whole = action is "pickup" or "unequip";
        Guid Container(string role) => role == "backpack" ? character : role is "chest" or "ground" ? chest : Hand(company, character, role, action == "equip");
        Guid source = Container(S(body, "sourceRole")), target = Container(S(body, "targetRole"));
        var picked = Stock(company, source).Where(r => whole || (entry == -1 ? Same(S(r, "itemName"), expected) : N(r, "entryNo") == entry))
            .Take(action == "pickup" ? int.MaxValue : 1).ToList();
        string reason = action is "transfer" or "drop" or "pickup" && Distance(body, "character", "chest") > (double)N(body, "interactionRange") ? "out_of_range"
            : source == Guid.Empty || target == Guid.Empty || picked.Count == 0 ? "source_empty"
            : expected.Length > 0 && !Same(S(picked[0], "itemName"), expected) ? "item_mismatch"
            : !whole && N(picked[0], "quantity") < quantity ? "insufficient_quantity"
            : action == "equip" && Stock(company, target).Count > 0 ? "slot_occupied" : "";
        var receipt = Receipt(body, reason);
        receipt["itemKey"] = picked.Count > 0 ? S(picked[0], "itemName") : expected;
        if (reason.Length == 0)
            foreach (var row in picked)
            {
                int amount = whole ? (int)N(row, "quantity") : quantity;
                Put(company, target, G(row, "entityId"), S(row, "itemName"), amount);
                Take(company, row, amount);
            }
        return receipt;
    }

    private JsonObject Grant(string company, JsonObject body) => Credit(company, body, Guid.Empty, "");

    private JsonObject Transfer(string company, JsonObject body)
    {
        Guid sender = G(body, "senderId");
        string reason = Distance(body, "sender", "recipient") > (double)N(body, "interactionRange") ? "out_of_range"
            : Count(company, sender, Named(S(body, "itemKey"))) < N(body, "quantity") ? "insufficient_items" : "";
        return Credit(company, body, sender, reason);
    }

    /// <summary>Debits the sender, if any, and credits the recipient: a resident's coins or its one
    /// carried item kind, else a character's inventory. The receipt carries the recipient's totals.</summary>
    private JsonObject Credit(string company, JsonObject body, Guid sender, string reason)
    {
        Guid recipient = G(body, "recipientId");
        string item = S(body, "itemKey"), currency = S(body, "currencyKey");
        int quantity = (int)N(body, "quantity");
        bool resident = B(body, "recipientIsResident");
        var row = store.Find(company, EntityStore.Set("world", resident ? "agentResidents" : "playerCharacters"), recipient.ToString("D"));
        if (reason.Length == 0)
            reason = row == null ? "recipient_missing"
                : resident && item != currency && N(row, "carryAmount") > 0 && S(row, "carryKey") != item ? "recipient_carry_conflict" : "";
        if (reason.Length == 0)
        {
            if (sender != Guid.Empty) Take(company, sender, Named(item), quantity);
            if (!resident) Put(company, recipient, ItemId(company, item), item, quantity);
            else if (item == currency) row!["coins"] = N(row, "coins") + quantity;
            else { row!["carryKey"] = item; row["carryAmount"] = N(row, "carryAmount") + quantity; }
            if (resident) store.Touch(row!);
        }
        var receipt = Receipt(body, reason);
        var held = resident ? row ?? new JsonObject() : null;
        receipt["recipientCoins"] = held != null ? (int)N(held, "coins") : Count(company, recipient, Named(currency));
        receipt["recipientCarryKey"] = held != null ? S(held, "carryKey") : item;
        receipt["recipientCarryAmount"] = held != null ? (int)N(held, "carryAmount") : Count(company, recipient, Named(item));
        return receipt;
    }

    /// <summary>One supply primitive of a simulation actor, judged against the actor's version,
    /// its location, the site's and its own stock and its capacity. Success bumps the version.</summary>
    private JsonObject Command(string company, JsonObject body)
    {
        var actor = store.Find(company, EntityStore.Set("simulation", "actors"), S(body, "actorId").ToLowerInvariant())
            ?? throw new ODataException(404, "BadRequest_NotFound", "The actor does not exist.");
        var site = store.Find(company, EntityStore.Set("simulation", "sites"), S(body, "siteId").ToLowerInvariant());
        string kind = S(body, "kind");
        int amount = (int)N(body, "amount");
        Guid item = G(body, "itemId"), self = G(actor, "actorId"), siteId = G(body, "siteId");
        string reason = S(body, "validationFailure") is { Length: > 0 } failure ? failure
            : N(body, "expectedActorVersion") != N(actor, "version") ? "actor_version_conflict"
            : kind switch
            {
                "Arrive" => site == null ? "unknown_site" : "",
                "Pickup" => site == null ? "unknown_site"
                    : N(actor, "locationIndex") != N(site, "locationIndex") ? "out_of_range"
                    : Count(company, siteId, Entity(item)) < amount ? "source_empty"
                    : Count(company, self, Entity(item)) + amount > N(actor, "inventoryCapacity") ? "inventory_full" : "",
                "Consume" => Count(company, self, Entity(item)) < amount ? "precondition_failed" : "",
                "BeginMeal" => "",
                _ => "unknown_kind"
            };
        if (reason.Length == 0)
        {
            switch (kind)
            {
                case "Arrive":
                    foreach (string field in new[] { "locationIndex", "positionX", "positionZ" }) actor[field] = site![field]?.DeepClone();
                    if (B(body, "hasMovementProof"))
                    {
                        actor["hasWorldPosition"] = true;
                        foreach (string axis in new[] { "X", "Y", "Z" }) actor["worldPosition" + axis] = body["arrival" + axis]?.DeepClone();
                    }
                    break;
                case "Pickup":
                    Put(company, self, item, S(Stock(company, siteId, Entity(item))[0], "itemName"), amount);
                    Take(company, siteId, Entity(item), amount);
                    break;
                case "Consume":
                    Take(company, self, Entity(item), amount);
                    actor["fed"] = true;
                    actor["mealsCompleted"] = N(actor, "mealsCompleted") + 1;
                    break;
                default:
                    actor["fed"] = false;
                    break;
            }
            actor["version"] = N(actor, "version") + 1;
            store.Touch(actor);
        }
        var receipt = Receipt(body, reason);
        receipt["actorVersion"] = N(actor, "version");
        return receipt;
    }

    /// <summary>A fed NPC and player at no site, and the scenario's sites each stocked with its
    /// initial amount of the scenario's item.</summary>
    private JsonObject Scenario(string company, JsonObject body)
    {
        Guid item = G(body, "itemId");
        foreach (string actor in new[] { "npcId", "playerId" })
            store.Insert(company, EntityStore.Set("simulation", "actors"), new JsonObject {
                ["actorId"] = S(body, actor), ["scenarioId"] = S(body, "scenarioId"), ["locationIndex"] = 0, ["positionX"] = 0, ["positionZ"] = 0,
                ["fed"] = true, ["version"] = 0, ["inventoryCapacity"] = body["inventoryCapacity"]?.DeepClone(),
                ["requiresPhysicalArrival"] = B(body, "requiresPhysicalArrival"), ["hasWorldPosition"] = false, ["mealsCompleted"] = 0 });
        foreach (var site in JsonNode.Parse(S(body, "sitesJson"))!.AsArray().Select(s => s!.AsObject()))
        {
            Guid siteId = Guid.NewGuid();
            store.Insert(company, EntityStore.Set("simulation", "sites"), new JsonObject {
                ["siteId"] = siteId.ToString("D"), ["targetKey"] = S(site, "targetId"), ["scenarioId"] = S(body, "scenarioId"),
                ["itemId"] = item.ToString("D"), ["locationIndex"] = site["locationIndex"]?.DeepClone(),
                ["positionX"] = site["positionX"]?.DeepClone(), ["positionZ"] = site["positionZ"]?.DeepClone() });
            if (N(site, "initialAmount") > 0) Put(company, siteId, item, item.ToString("D"), (int)N(site, "initialAmount"));
        }
        return body;
    }

    private void CleanupScenario(string company, Guid scenario)
    {
        var actors = EntityStore.Set("simulation", "actors");
        var sites = EntityStore.Set("simulation", "sites");
        var commands = EntityStore.Set("simulation", "commands");
        var actorIds = store.Rows(company, actors).Values.Where(a => G(a, "scenarioId") == scenario).Select(a => G(a, "actorId")).ToList();
        var siteIds = store.Rows(company, sites).Values.Where(s => G(s, "scenarioId") == scenario).Select(s => G(s, "siteId")).ToList();
        foreach (var row in store.Rows(company, Inventory).Values.Where(r => actorIds.Contains(G(r, "containerId")) || siteIds.Contains(G(r, "containerId"))).ToList())
            store.Delete(company, Inventory, EntityStore.KeyOf(Inventory, row));
        foreach (var row in store.Rows(company, commands).Values.Where(c => actorIds.Contains(G(c, "actorId"))).ToList())
            store.Delete(company, commands, EntityStore.KeyOf(commands, row));
        foreach (var id in siteIds) store.Delete(company, sites, id.ToString("D"));
        foreach (var id in actorIds) store.Delete(company, actors, id.ToString("D"));
        store.Delete(company, EntityStore.Set("simulation", "testScenarios"), scenario.ToString("D"));
    }
}
