/*
 * Checks the settings document rules. These cover the canonical JSON form, the refusal of
 * duplicate keys and non-object roots, and the round trip of named documents. They also cover the
 * three-way sync decision, acknowledging and applying defaults, and the game-document policies
 * that validate and merge presets by key. Every assertion calls a static helper or a policy built
 * inside the test, so the tests share no state and can run in any order.
 */
using System.Text;
using forever.Goap.Authority;
using forever.RuntimeSupport;

namespace foreverGoap.Tests;

/// <summary>The shared document rules the settings authority rests on.</summary>
public class SettingsDocumentTests
{
    [Fact]
    public void SettingsDocumentsAreCanonicalStrictAndSyncedThreeWay()
    {
        // Keys are sorted at every depth, including inside objects nested in arrays, while array
        // order and the date string stay as given and all whitespace is dropped.
        Assert.Equal("""{"a":{"x":1,"y":[2,{"b":1,"c":2}]},"d":"2020-01-01T00:00:00"}""",
            SettingsSync.Canonicalize("""{ "d": "2020-01-01T00:00:00", "a": { "y": [2, { "c": 2, "b": 1 }], "x": 1 } }"""));
        // A repeated key is refused by the parser instead of letting one of the values win.
        Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => SettingsSync.Canonicalize("""{"a":1,"a":2}"""));
        // Only an object root is accepted; an array root is a format error.
        Assert.Throws<FormatException>(() => SettingsSync.Canonicalize("[1]"));
        // An entry carrying content but no name is refused when the list is decoded.
        Assert.Throws<InvalidDataException>(() => SettingsSync.Decode(Encoding.UTF8.GetBytes("""[{"content":"{}"}]""")));
        var sent = SettingsSync.Decode(SettingsSync.Encode(new[] { new SettingsDocumentData { Name = "ui" }, new SettingsDocumentData { Name = "graphics", Content = "{}", Hash = "h" } }));
        // A document sent without content or hash comes back with null content but an empty hash,
        // so the two missing fields do not come back alike.
        Assert.Equal(("ui", null, "", "{}"), (sent[0].Name, sent[0].Content, sent[0].Hash, sent[1].Content));
        // defaults_ack counts as server-owned, not as a user document, so the same name gives
        // opposite answers from the two checks.
        Assert.True(SettingsSync.IsUserDocument("graphics") && !SettingsSync.IsUserDocument("defaults_ack") && SettingsSync.IsServerOwnedUserDocument("defaults_ack"));

        // When the first and third values agree, nothing moves, whatever the middle one is.
        Assert.Equal(SettingsSyncAction.None, SettingsSync.Decide("a", "x", "a"));
        // Only the first value differs from the middle one, which the third still matches, so the
        // result is an upload.
        Assert.Equal(SettingsSyncAction.Upload, SettingsSync.Decide("b", "a", "a"));
        // Only the third value moved away from the middle one, so the result is a download.
        Assert.Equal(SettingsSyncAction.Download, SettingsSync.Decide("a", "a", "c"));
        // When both outer values differ from the middle one and from each other, the result is a
        // download, not an upload.
        Assert.Equal(SettingsSyncAction.Download, SettingsSync.Decide("b", "a", "c"));
        // With nothing on the first two sides, an existing third value is downloaded.
        Assert.Equal(SettingsSyncAction.Download, SettingsSync.Decide(null, null, "c"));
        // With nothing on the last two sides, an existing first value is uploaded.
        Assert.Equal(SettingsSyncAction.Upload, SettingsSync.Decide("b", null, null));

        // A decline counts as acknowledged for a matching revision and hash, just as an accept
        // would.
        Assert.True(UserDefaults.IsAcknowledged("""{"decision":"decline","hash":"h","revision":3}""", 3, "h"));
        // A matching hash at an older revision (2 against 3) is not enough.
        Assert.False(UserDefaults.IsAcknowledged("""{"decision":"accept","hash":"h","revision":2}""", 3, "h"));
        // Only the named key is overwritten (400 becomes 600), and the result comes back
        // canonical, with fogStart sorted first.
        Assert.Equal("""{"fogStart":0.5,"objectDistance":600}""", UserDefaults.Apply("""{"objectDistance":400,"fogStart":0.5}""", new() { ["objectDistance"] = 600 }));
        // A field of view of 200 is out of range, so the whole defaults document is refused.
        Assert.Throws<FormatException>(() => UserDefaults.Parse("""{"graphics":{"fieldOfView":200},"ui":{}}"""));
    }

    [Fact]
    public void GameDocumentsRefuseInvalidPresetsAndMergeByKey()
    {
        // The item-slot check is a delegate; here it refuses the item Anvil in any slot.
        var equipment = GameDocumentPolicy.EquipmentVisuals((item, slot) => item != "Anvil");
        EquipmentVisualPreset Preset(string item, float scale) =>
            new() { Body = "polytope_peasant_male", Item = item, Slot = "main_hand", Scale = new[] { scale, scale, scale } };
        string current = equipment.Merge(equipment.Empty(), EquipmentVisualPresets.Encode(new[] { Preset("Torch", 1) }));
        // Torch already exists, so its preset is replaced in place at scale 2, and the new Axe
        // preset is appended after it.
        string merged = equipment.Merge(current, EquipmentVisualPresets.Encode(new[] { Preset("Torch", 2), Preset("Axe", 1) }));
        equipment.Validate(merged);
        Assert.Equal(new[] { ("Torch", 2f), ("Axe", 1f) }, EquipmentVisualPresets.Decode(merged).Select(p => (p.Item, p.Scale[0])));
        // Encoding a decoded document gives back the same text, so the merged form is stable.
        Assert.Equal(merged, EquipmentVisualPresets.Encode(EquipmentVisualPresets.Decode(merged)));
        Assert.Equal("equipment_visual_invalid_item_slot",
            Assert.Throws<FormatException>(() => equipment.Merge(merged, EquipmentVisualPresets.Encode(new[] { Preset("Anvil", 1) }))).Message);
        // Two presets for the same item in one list are refused at encode time.
        Assert.Throws<FormatException>(() => EquipmentVisualPresets.Encode(new[] { Preset("Torch", 1), Preset("Torch", 2) }));
        // An unknown slot name is refused when the document is decoded.
        Assert.Throws<FormatException>(() => EquipmentVisualPresets.Decode(merged.Replace("main_hand", "tail")));

        var items = GameDocumentPolicy.ItemVisuals(null);
        // Merging the empty preset list into an empty document is refused with the document-level
        // message key.
        Assert.Equal("item_visual_invalid_document", Assert.Throws<FormatException>(() => items.Merge(items.Empty(), ItemVisualPresets.Empty)).Message);
        // A placement with zero scale is refused on decode.
        Assert.Throws<FormatException>(() => DesignerPlacement.Decode("""[{"Asset":"a","Name":"n","Scale":0}]"""));
    }
}
