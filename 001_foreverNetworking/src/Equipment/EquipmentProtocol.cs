/*
 * Defines the JSON messages for character equipment: requests that move, equip, drop, grant or
 * spawn items, and responses carrying containers, held items and a catalog. Each Encode validates
 * before serializing through EquipmentJson, and each Decode parses through EquipmentJson and then
 * runs the same validation, so both directions reject the same shapes. EquipmentRequest.Validate
 * returns an error code, while EquipmentResponse throws FormatException. EquipmentCatalog and
 * ItemModelCatalog map item keys to asset keys, and response validation relies on EquipmentCatalog
 * to check each hand's asset key.
 */
using System;
using System.Collections.Generic;

namespace forever.Networking.Equipment
{
    /// <summary>
    /// Holds the action names, container roles, slot names and limits shared by requests and
    /// responses, plus helpers for item keys and ground item types.
    /// </summary>
    public static class EquipmentKeys
    {
        public const string Snapshot = "snapshot";
        public const string Open = "open";
        public const string Transfer = "transfer";
        public const string Equip = "equip";
        public const string Unequip = "unequip";
        public const string Appearance = "appearance";
        public const string Changed = "changed";
        public const string Close = "close";
        public const string Drop = "drop";
        public const string Pickup = "pickup";
        public const string Catalog = "catalog";
        public const string Grant = "grant";
        public const string Spawn = "spawn";
        public const string GroundItemTypePrefix = "ground_item:";
        /// <summary>
        /// MaxCatalogItems caps EquipmentResponse.Catalog; MaxGrantQuantity bounds Quantity for
        /// grant and spawn requests.
        /// </summary>
        public const int MaxCatalogItems = 512;
        public const int MaxGrantQuantity = 10000;
        public const float MaxDropDistance = 12f;
        public const string Backpack = "backpack";
        public const string Chest = "chest";
        public const string MainHand = "main_hand";
        public const string OffHand = "off_hand";
        /// <summary>
        /// MaxPayloadBytes (65536) bounds encoded JSON in both directions, and MaxEntries caps
        /// entries per container. MaxKeyLength (100) caps keys in responses, and halved to 50 it
        /// caps catalog categories.
        /// </summary>
        public const int MaxPayloadBytes = 64 * 1024;
        public const int MaxEntries = 256;
        public const int MaxKeyLength = 100;

        public static bool IsSlot(string value) => value == MainHand || value == OffHand;
        public static bool IsStorage(string value) => value == Backpack || value == Chest;
        /// <summary>
        /// An item key is 1 to 80 characters long with none of the listed separators or whitespace,
        /// so "Stone Blade" or "a:b" is rejected while "StoneBlade" passes.
        /// </summary>
        public static bool IsItemKey(string value) => !string.IsNullOrEmpty(value)
            && value.Length <= 80 && value.IndexOfAny(new[] { ';', '=', ':', '\r', '\n', ' ', '\t', '/', '\\' }) < 0;
        public static bool IsGroundItemType(string type) => type != null &&
            type.StartsWith(GroundItemTypePrefix, StringComparison.Ordinal);
        /// <summary>
        /// Appends the key unchanged; GroundItemKeyOf reverses it, so "Wood" becomes
        /// "ground_item:Wood" and back.
        /// </summary>
        public static string GroundItemType(string itemKey) => GroundItemTypePrefix + itemKey;
        /// <summary>
        /// Derives a repeatable GUID from character, request and purpose: the same three inputs
        /// always give the same id, and changing any one of them gives an unrelated id. Only the
        /// first 16 of the 32 SHA-256 bytes are used.
        /// </summary>
        public static Guid DerivedId(Guid characterId, Guid requestId, string purpose)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes("forever.equipment:" + characterId.ToString("D") + ":" +
                requestId.ToString("D") + ":" + purpose);
            byte[] hash;
            using (var sha = System.Security.Cryptography.SHA256.Create()) hash = sha.ComputeHash(data);
            var bytes = new byte[16];
            Array.Copy(hash, bytes, 16);
            // Guid(byte[]) stores the third field little-endian, so bytes[7] is its high byte.
            // Forcing its top nibble to 5 makes the id read as a version 5 (name-based) GUID; for
            // example, 0xA3 becomes 0x53.
            bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
            // Sets the top two bits to 10, the RFC 4122 variant; for example, 0xFF becomes 0xBF.
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            return new Guid(bytes);
        }
        /// <summary>
        /// Returns "" for null or non-ground types, and also for the bare prefix.
        /// </summary>
        public static string GroundItemKeyOf(string type) => IsGroundItemType(type) ?
            type.Substring(GroundItemTypePrefix.Length) : "";
    }

    /// <summary>
    /// A client action sent as JSON; which fields must be set or left at their defaults depends on
    /// Action.
    /// </summary>
    public sealed class EquipmentRequest
    {
        /// <summary>
        /// Required.Always makes Newtonsoft reject JSON without id or action, and EquipmentJson
        /// turns that failure into a FormatException.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id", Required = Newtonsoft.Json.Required.Always)] public Guid Id;
        [Newtonsoft.Json.JsonProperty("action", Required = Newtonsoft.Json.Required.Always)] public string Action = "";
        [Newtonsoft.Json.JsonProperty("chestId")] public Guid ChestId;
        [Newtonsoft.Json.JsonProperty("sourceContainer")] public string SourceContainer = "";
        [Newtonsoft.Json.JsonProperty("targetContainer")] public string TargetContainer = "";
        [Newtonsoft.Json.JsonProperty("entryNo")] public int EntryNo;
        [Newtonsoft.Json.JsonProperty("quantity")] public int Quantity;
        [Newtonsoft.Json.JsonProperty("slot")] public string Slot = "";
        [Newtonsoft.Json.JsonProperty("itemKey")] public string ItemKey = "";
        [Newtonsoft.Json.JsonProperty("target")] public float[] Target;
        /// <summary>
        /// Returns "" when the request is well formed, else "invalid_request". The null checks come
        /// first so the later Length reads cannot throw. Then Target and ItemKey are checked for
        /// the actions that need them, and the switch enforces the exact field shape of each
        /// action.
        /// </summary>
        public string Validate()
        {
            if (Id == Guid.Empty || Action == null || SourceContainer == null || TargetContainer == null ||
                Slot == null || ItemKey == null) return "invalid_request";
            // Drop and spawn need a three-value Target; every other action must send none.
            if ((Action == EquipmentKeys.Drop || Action == EquipmentKeys.Spawn) ? !ValidTarget(Target) : Target != null) return "invalid_request";
            // Grant, spawn and drop need a valid item key; all other actions must leave ItemKey
            // empty.
            if ((Action == EquipmentKeys.Grant || Action == EquipmentKeys.Spawn || Action == EquipmentKeys.Drop)
                    ? !EquipmentKeys.IsItemKey(ItemKey) : ItemKey.Length != 0) return "invalid_request";
            switch (Action)
            {
                // Drop takes from the backpack only, with a positive quantity and no chest, target
                // container or slot.
                case EquipmentKeys.Drop:
                    return ChestId == Guid.Empty && SourceContainer == EquipmentKeys.Backpack && TargetContainer.Length == 0 &&
                        EntryNo >= 0 && Quantity > 0 && Slot.Length == 0 ? "" : "invalid_request";
                // Pickup needs a ChestId, targets the backpack and carries no entry, quantity or
                // slot.
                case EquipmentKeys.Pickup:
                    return ChestId != Guid.Empty && SourceContainer.Length == 0 &&
                        TargetContainer == EquipmentKeys.Backpack && EntryNo == 0 && Quantity == 0 &&
                        Slot.Length == 0 ? "" : "invalid_request";
                case EquipmentKeys.Catalog:
                    return ChestId == Guid.Empty && SourceContainer.Length == 0 &&
                        TargetContainer.Length == 0 && EntryNo == 0 && Quantity == 0 && Slot.Length == 0
                            ? "" : "invalid_request";
                // Grant and spawn share one shape: backpack target and a quantity from 1 to 10000,
                // so 10001 is rejected.
                case EquipmentKeys.Grant: case EquipmentKeys.Spawn:
                    return ChestId == Guid.Empty && SourceContainer.Length == 0 &&
                        TargetContainer == EquipmentKeys.Backpack && EntryNo == 0 && Quantity > 0 &&
                        Quantity <= EquipmentKeys.MaxGrantQuantity && Slot.Length == 0 ? "" : "invalid_request";
                // Snapshot and close carry only id and action, like catalog.
                case EquipmentKeys.Snapshot: case EquipmentKeys.Close:
                    return ChestId == Guid.Empty && SourceContainer.Length == 0 &&
                        TargetContainer.Length == 0 && EntryNo == 0 && Quantity == 0 && Slot.Length == 0
                            ? "" : "invalid_request";
                // Open needs only a ChestId.
                case EquipmentKeys.Open:
                    return ChestId != Guid.Empty && SourceContainer.Length == 0 && TargetContainer.Length == 0 &&
                        EntryNo == 0 && Quantity == 0 && Slot.Length == 0 ? "" : "invalid_request";
                // Transfer moves between backpack and chest in either direction; moving from a
                // container to itself is rejected.
                case EquipmentKeys.Transfer:
                    return ChestId != Guid.Empty && EquipmentKeys.IsStorage(SourceContainer) &&
                        EquipmentKeys.IsStorage(TargetContainer) && SourceContainer != TargetContainer &&
                        EntryNo >= 0 && Quantity > 0 && Slot.Length == 0 ? "" : "invalid_request";
                // Equip takes exactly one item from the backpack into main_hand or off_hand.
                case EquipmentKeys.Equip:
                    return ChestId == Guid.Empty && SourceContainer == EquipmentKeys.Backpack && TargetContainer.Length == 0 &&
                        EntryNo >= 0 && Quantity == 1 && EquipmentKeys.IsSlot(Slot) ? "" : "invalid_request";
                // Unequip names the slot and targets the backpack, with no entry or quantity.
                case EquipmentKeys.Unequip:
                    return ChestId == Guid.Empty && SourceContainer.Length == 0 && TargetContainer == EquipmentKeys.Backpack &&
                        EntryNo == 0 && Quantity == 0 && EquipmentKeys.IsSlot(Slot) ? "" : "invalid_request";
                // Any other action, including appearance and changed, is rejected.
                default: return "invalid_request";
            }
        }
        /// <summary>
        /// Accepts exactly three finite values, each within ±10,000,000. The explicit NaN test is
        /// needed because Math.Abs(NaN) &gt; 1e7 is false and would let NaN through.
        /// </summary>
        private static bool ValidTarget(float[] target)
        {
            if (target == null || target.Length != 3) return false;
            foreach (float value in target)
            {
                if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 10000000f) return false;
            }
            return true;
        }
        /// <summary>
        /// Refuses to serialize an invalid request, so Encode never emits bytes that Decode would
        /// reject for their shape.
        /// </summary>
        public byte[] Encode()
        {
            if (Validate().Length > 0) throw new FormatException("Invalid equipment request.");
            return EquipmentJson.Encode(this);
        }
        /// <summary>
        /// Size, UTF-8 and JSON errors surface from EquipmentJson as FormatException; a request
        /// that parses but has the wrong shape throws here.
        /// </summary>
        public static EquipmentRequest Decode(byte[] payload)
        {
            var value = EquipmentJson.Decode<EquipmentRequest>(payload);
            if (value.Validate().Length > 0) throw new FormatException("Invalid equipment request.");
            return value;
        }
    }

    public sealed class EquipmentEntry
    {
        [Newtonsoft.Json.JsonProperty("entryNo", Required = Newtonsoft.Json.Required.Always)] public int EntryNo;
        [Newtonsoft.Json.JsonProperty("itemId", Required = Newtonsoft.Json.Required.Always)] public Guid ItemId;
        [Newtonsoft.Json.JsonProperty("quantity", Required = Newtonsoft.Json.Required.Always)] public int Quantity;
        [Newtonsoft.Json.JsonProperty("itemKey", Required = Newtonsoft.Json.Required.Always)] public string ItemKey = "";
    }

    public sealed class EquipmentContainer
    {
        [Newtonsoft.Json.JsonProperty("containerId", Required = Newtonsoft.Json.Required.Always)] public Guid ContainerId;
        [Newtonsoft.Json.JsonProperty("role", Required = Newtonsoft.Json.Required.Always)] public string Role = "";
        [Newtonsoft.Json.JsonProperty("entries", Required = Newtonsoft.Json.Required.Always)] public List<EquipmentEntry> Entries = new List<EquipmentEntry>();
    }

    /// <summary>
    /// An item held in a slot; AssetKey must equal the catalog's hand asset key for ItemKey.
    /// </summary>
    public sealed class EquipmentHand
    {
        [Newtonsoft.Json.JsonProperty("slot", Required = Newtonsoft.Json.Required.Always)] public string Slot = "";
        [Newtonsoft.Json.JsonProperty("itemId", Required = Newtonsoft.Json.Required.Always)] public Guid ItemId;
        [Newtonsoft.Json.JsonProperty("itemKey", Required = Newtonsoft.Json.Required.Always)] public string ItemKey = "";
        [Newtonsoft.Json.JsonProperty("assetKey", Required = Newtonsoft.Json.Required.Always)] public string AssetKey = "";
    }

    public sealed class EquipmentCatalogItem
    {
        [Newtonsoft.Json.JsonProperty("itemKey", Required = Newtonsoft.Json.Required.Always)] public string ItemKey = "";
        [Newtonsoft.Json.JsonProperty("category", Required = Newtonsoft.Json.Required.Always)] public string Category = "";
    }

    /// <summary>
    /// A server reply. The required fields must be present in the JSON, while absent lists keep
    /// their empty defaults and absent ChestId and GroundId stay Guid.Empty.
    /// </summary>
    public sealed class EquipmentResponse
    {
        [Newtonsoft.Json.JsonProperty("id", Required = Newtonsoft.Json.Required.Always)] public Guid Id;
        [Newtonsoft.Json.JsonProperty("action", Required = Newtonsoft.Json.Required.Always)] public string Action = "";
        [Newtonsoft.Json.JsonProperty("success", Required = Newtonsoft.Json.Required.Always)] public bool Success;
        [Newtonsoft.Json.JsonProperty("reason", Required = Newtonsoft.Json.Required.Always)] public string Reason = "";
        [Newtonsoft.Json.JsonProperty("characterId", Required = Newtonsoft.Json.Required.Always)] public Guid CharacterId;
        [Newtonsoft.Json.JsonProperty("chestId")] public Guid ChestId;
        [Newtonsoft.Json.JsonProperty("groundId")] public Guid GroundId;
        [Newtonsoft.Json.JsonProperty("containers")] public List<EquipmentContainer> Containers = new List<EquipmentContainer>();
        [Newtonsoft.Json.JsonProperty("hands")] public List<EquipmentHand> Hands = new List<EquipmentHand>();
        [Newtonsoft.Json.JsonProperty("catalog")] public List<EquipmentCatalogItem> Catalog = new List<EquipmentCatalogItem>();
        /// <summary>
        /// Encode and Decode both run Validate, which throws FormatException instead of returning a
        /// code.
        /// </summary>
        public byte[] Encode() { Validate(); return EquipmentJson.Encode(this); }
        public static EquipmentResponse Decode(byte[] payload) { var value = EquipmentJson.Decode<EquipmentResponse>(payload); value.Validate(); return value; }
        private void Validate()
        {
            // Catalog keys must pass IsItemKey and be unique by ordinal comparison; categories may
            // be empty but must be at most 50 characters.
            if (Catalog == null || Catalog.Count > EquipmentKeys.MaxCatalogItems) throw new FormatException("Invalid equipment catalog.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in Catalog) if (item == null || !EquipmentKeys.IsItemKey(item.ItemKey) || !seen.Add(item.ItemKey) ||
                item.Category == null || item.Category.Length > EquipmentKeys.MaxKeyLength / 2) throw new FormatException("Invalid equipment catalog item.");
            // Success must agree with Reason: it is true only with "ok", and a successful reply
            // must name a character. At most four containers and two hands are allowed.
            if (Id == Guid.Empty || (CharacterId == Guid.Empty && Success) || !Key(Action) || !Key(Reason) ||
                Containers == null || Hands == null || Containers.Count > 4 || Hands.Count > 2 || Success != (Reason == "ok"))
                throw new FormatException("Invalid equipment response.");
            var slots = new HashSet<string>();
            foreach (var hand in Hands)
            {
                // Each slot may appear once, and its AssetKey must match the catalog; for example,
                // ItemKey "Axe" needs "designer_axe_hand". For a key absent from the catalog, the
                // expected value is "".
                if (hand == null || !EquipmentKeys.IsSlot(hand.Slot) || !slots.Add(hand.Slot) || !Key(hand.ItemKey) ||
                    hand.ItemId == Guid.Empty || hand.AssetKey != EquipmentCatalog.HandAssetKeyOf(hand.ItemKey))
                    throw new FormatException("Invalid equipment hand.");
            }
            var roles = new HashSet<string>();
            foreach (var container in Containers)
            {
                // Roles are backpack, chest, main_hand or off_hand, each at most once. The
                // container id must be set and entries are capped at 256.
                if (container == null || (!EquipmentKeys.IsStorage(container.Role) && !EquipmentKeys.IsSlot(container.Role)) ||
                    !roles.Add(container.Role) || container.ContainerId == Guid.Empty || container.Entries == null ||
                    container.Entries.Count > EquipmentKeys.MaxEntries) throw new FormatException("Invalid equipment container.");
                // Each entry needs a non-negative number, a key of 1 to 100 characters, a
                // non-empty item id and a positive quantity.
                foreach (var entry in container.Entries) if (entry == null || entry.EntryNo < 0 || !Key(entry.ItemKey) ||
                    entry.ItemId == Guid.Empty || entry.Quantity <= 0) throw new FormatException("Invalid equipment entry.");
            }
        }
        /// <summary>
        /// Looser than IsItemKey: any characters are allowed, from 1 to 100 long.
        /// </summary>
        private static bool Key(string value) => !string.IsNullOrEmpty(value) && value.Length <= EquipmentKeys.MaxKeyLength;
    }

    /// <summary>
    /// Describes how an item key is shown in hand and which slots accept it.
    /// </summary>
    public sealed class EquippableItem
    {
        public EquippableItem(string itemKey, string assetKey, bool mainHand, bool offHand)
        {
            ItemKey = itemKey; AssetKey = assetKey; MainHand = mainHand; OffHand = offHand;
        }
        public string ItemKey { get; }
        public string AssetKey { get; }
        /// <summary>
        /// For example, AssetKey "designer_axe" gives "designer_axe_hand".
        /// </summary>
        public string HandAssetKey => AssetKey + "_hand";
        public bool MainHand { get; }
        public bool OffHand { get; }
        /// <summary>
        /// main_hand maps to MainHand and off_hand to OffHand; any other slot string, including
        /// null, returns false.
        /// </summary>
        public bool Allows(string slot) => slot == EquipmentKeys.MainHand ? MainHand : slot == EquipmentKeys.OffHand && OffHand;
    }

    /// <summary>
    /// Fixed table of equippable items keyed by item key with ordinal comparison; every entry
    /// allows both hands.
    /// </summary>
    public static class EquipmentCatalog
    {
        public const string MedievalItemPrefix = "Medieval";
        public const string MedievalAssetPrefix = "designer_bek_";
        public const string PrimitiveStoneAxeKey = "PrimitiveStoneAxe";
        public const string PrimitiveStoneHammerKey = "PrimitiveStoneHammer";
        public const string ChestAssetKey = "designer_chest";
        /// <summary>
        /// Each name becomes item key "Medieval" + name and asset key "designer_bek_" + lowercase
        /// name, so "Axe2_2" gives MedievalAxe2_2 and designer_bek_axe2_2. This array must stay
        /// above items, because static initializers run in textual order and Build would otherwise
        /// see null.
        /// </summary>
        private static readonly string[] medievalSources = new[] { "Axe", "Axe2", "Axe2_2", "Axe2_3", "Axe3", "Axe3_2", "Axe3_3", "Axe4", "Axe4_2", "Axe4_3", "Axe5", "Axe5_2", "Axe5_3", "Axe_2", "Axe_3", "Dagger", "Dagger2", "Dagger2_2", "Dagger3", "Dagger3_2", "Dagger4", "Dagger4_2", "Dagger_2", "Hammer", "Hammer2", "Hammer2_2", "Hammer2_3", "Hammer3", "Hammer3_2", "Hammer3_3", "Hammer4", "Hammer4_2", "Hammer4_3", "Hammer5", "Hammer5_2", "Hammer5_3", "Hammer_2", "Hammer_3", "Mace", "Mace2", "Mace3", "Shield", "Shield2", "Shield2_2", "Shield3", "Shield3_2", "Shield4", "Shield4_2", "Shield_2", "Sword", "Sword2", "Sword2_2", "Sword3", "Sword3_2", "Sword4", "Sword4_2", "Sword5", "Sword5_2", "Sword_2" };
        private static Dictionary<string, EquippableItem> Build()
        {
            var result = new Dictionary<string, EquippableItem>(StringComparer.Ordinal)
            {
                { "Axe", new EquippableItem("Axe", "designer_axe", true, true) },
                { "Pickaxe", new EquippableItem("Pickaxe", "designer_pickaxe", true, true) },
                { "Torch", new EquippableItem("Torch", "designer_torch", true, true) },
                { PrimitiveStoneAxeKey, new EquippableItem(PrimitiveStoneAxeKey, "designer_axe", true, true) },
                { PrimitiveStoneHammerKey, new EquippableItem(PrimitiveStoneHammerKey, "designer_bek_hammer", true, true) }
            };
            foreach (var source in medievalSources)
            {
                var itemKey = MedievalItemPrefix + source;
                // Dictionary.Add throws on a repeated key, so a duplicate or clashing name fails
                // type initialization rather than replacing an entry.
                result.Add(itemKey, new EquippableItem(itemKey, MedievalAssetPrefix + source.ToLowerInvariant(), true, true));
            }
            return result;
        }
        private static readonly Dictionary<string, EquippableItem> items = Build();
        public static IEnumerable<EquippableItem> All => items.Values;
        /// <summary>
        /// Null is checked first because Dictionary lookup throws on a null key; on failure the out
        /// value is null.
        /// </summary>
        public static bool TryGet(string itemKey, out EquippableItem item) { item = null; return itemKey != null && items.TryGetValue(itemKey, out item); }
        /// <summary>
        /// Returns "" for unknown or null keys, and EquipmentResponse compares that result against
        /// hand asset keys.
        /// </summary>
        public static string HandAssetKeyOf(string itemKey) => TryGet(itemKey, out var item) ? item.HandAssetKey : "";
        /// <summary>
        /// Matches a file name or path against the chest asset. Backslashes become slashes, only
        /// the last segment is kept, and a trailing .prefab in any case (7 characters) is removed
        /// before an exact ordinal compare. So "a\b/designer_chest.PREFAB" is true and
        /// "Designer_Chest" is false.
        /// </summary>
        public static bool IsChestAsset(string assetName)
        {
            if (string.IsNullOrEmpty(assetName)) return false;
            var name = assetName.Replace('\\', '/');
            var slash = name.LastIndexOf('/');
            if (slash >= 0) name = name.Substring(slash + 1);
            if (name.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 7);
            return string.Equals(name, ChestAssetKey, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Resolves which model asset represents an item placed in the world.
    /// </summary>
    public static class ItemModelCatalog
    {
        public const string GroundBagAssetKey = "designer_anastasita_bag_01";
        private static readonly Dictionary<string, string> resourceModels = new Dictionary<string, string>(StringComparer.Ordinal)
        { { "Campfire", "designer_campfire" }, { "Wood", "designer_aletheia_wood" }, { "Stone", "designer_justcreate_sm_rocks_01" }, { "Mushroom", "designer_nebula_mushroom" }, { "Water", "designer_anastasita_bucket_of_water" }, { "Branch", "designer_anastasita_firewood_01" }, { "StoneBlade", "designer_nebula_rock_004" }, { "PlantFiber", "designer_anastasita_haystack_01" } };
        public static IReadOnlyDictionary<string, string> ResourceModels => resourceModels;
        /// <summary>
        /// Equipment assets take precedence over resource models: "Axe" gives designer_axe, "Wood"
        /// gives designer_aletheia_wood, and an unknown key gives "".
        /// </summary>
        public static string ModelAssetKeyOf(string itemKey)
        { return EquipmentCatalog.TryGet(itemKey, out var equipment) ? equipment.AssetKey :
                itemKey != null && resourceModels.TryGetValue(itemKey, out var asset) ? asset : ""; }
        /// <summary>
        /// Items without a model fall back to the generic bag, so the result is never empty.
        /// </summary>
        public static string GroundAssetKeyOf(string itemKey)
        {
            var model = ModelAssetKeyOf(itemKey);
            return model.Length > 0 ? model : GroundBagAssetKey;
        }
        /// <summary>
        /// Builds the path from the key without checking it.
        /// </summary>
        public static string PrefabPathOf(string assetKey) => "assets/thirdparty/designer/generated/" + assetKey + ".prefab";
    }

    /// <summary>
    /// Shared JSON codec, with one strict settings object for every equipment message.
    /// </summary>
    internal static class EquipmentJson
    {
        /// <summary>
        /// Unknown JSON properties are errors, nesting beyond 8 levels fails, date-like strings
        /// stay strings, and numbers parse as decimal.
        /// </summary>
        private static readonly Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings
        { MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Error, NullValueHandling = Newtonsoft.Json.NullValueHandling.Include, MaxDepth = 8, DateParseHandling = Newtonsoft.Json.DateParseHandling.None, FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Decimal };
        /// <summary>
        /// The size limit applies to the UTF-8 bytes after serialization, so an oversized message
        /// throws here before it is sent.
        /// </summary>
        public static byte[] Encode(object value)
        { var bytes = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.None, settings)); if (bytes.Length > EquipmentKeys.MaxPayloadBytes) throw new FormatException("Equipment payload too large."); return bytes; }
        /// <summary>
        /// Rejects null, empty or oversized input before any parsing is attempted.
        /// </summary>
        public static T Decode<T>(byte[] payload) where T : class
        {
            if (payload == null || payload.Length == 0 || payload.Length > EquipmentKeys.MaxPayloadBytes) throw new FormatException("Invalid equipment payload size.");
            // The strict UTF8Encoding throws on invalid bytes; that DecoderFallbackException is an
            // ArgumentException and is caught below. A JSON literal null yields the empty-payload
            // error, which propagates as is, since FormatException matches neither catch.
            try { var value = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(new System.Text.UTF8Encoding(false, true).GetString(payload), settings); return value ?? throw new FormatException("Empty equipment payload."); }
            catch (Newtonsoft.Json.JsonException exception) { throw new FormatException("Malformed equipment payload.", exception); }
            catch (ArgumentException exception) { throw new FormatException("Malformed equipment payload.", exception); }
        }
    }
}
