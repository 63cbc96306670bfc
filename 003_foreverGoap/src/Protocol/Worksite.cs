/*
 * Checks module catalogs and writes them to a binary stream, then reads them back with the same
 * checks. It also builds and parses tagged NPC speech lines, renders them to text through a
 * caller-supplied lookup, and defines the steps of a player action chain. Catalog writing and
 * reading mirror each other field for field, so any change to the order or content on one side
 * needs the same change on the other. Speech lines carry their fields as sorted, URI-escaped
 * key=value pairs after a marker. Rendering fills template placeholders from those fields and
 * falls back to other text when a lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace forever.Goap.Protocol;

public sealed class ModuleCatalogView
{
    /// <summary>
    /// Upper bounds for serialized counts. On read, catalogs, modules and solids must number at
    /// least one, while each face list may be empty.
    /// </summary>
    public const int MaxCatalogs = 4, MaxModules = 64, MaxSolids = 32, MaxFaces = 32;
    /// <summary>
    /// Caps every text field that Text checks at 192 characters.
    /// </summary>
    private const int MaxText = 192;
    public string Id = "", Hash = "";
    public List<ModuleView> Modules = new();

    /// <summary>
    /// Rejects more than four catalogs before anything is written. The duplicate check runs inside
    /// the loop, so a repeated catalog throws after earlier catalogs are already in the stream.
    /// </summary>
    internal static void WriteAll(BinaryWriter w, List<ModuleCatalogView> catalogs)
    {
        if (catalogs.Count > MaxCatalogs) throw new InvalidDataException("Too many module catalogs.");
        w.Write(catalogs.Count);
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (var c in catalogs)
        {
            // Identity is Id and Hash together, so two catalogs with the same Id but different
            // hashes are both accepted.
            if (!seen.Add(c.Id + "|" + c.Hash)) throw new InvalidDataException("Duplicate module catalog.");
            c.Write(w);
        }
    }

    internal static List<ModuleCatalogView> ReadAll(BinaryReader r)
    {
        int n = Count(r, MaxCatalogs, 1);
        List<ModuleCatalogView> catalogs = new(n);
        HashSet<string> seen = new(StringComparer.Ordinal);
        for (int i = 0; i < n; i++)
        {
            var c = Read(r);
            if (!seen.Add(c.Id + "|" + c.Hash)) throw new InvalidDataException("Duplicate module catalog.");
            catalogs.Add(c);
        }
        return catalogs;
    }

    /// <summary>
    /// Checks run alongside the writes. A bad module therefore throws partway through, after the
    /// catalog header and earlier modules have been written.
    /// </summary>
    private void Write(BinaryWriter w)
    {
        Text(Id); Hash64(Hash);
        if (Modules.Count == 0 || Modules.Count > MaxModules) throw new InvalidDataException("Invalid module count.");
        w.Write(Id);
        w.Write(Hash);
        w.Write(Modules.Count);
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (var m in Modules)
        {
            Text(m.Id);
            Text(m.Kind);
            if (!seen.Add(m.Id)) throw new InvalidDataException("Duplicate module.");
            // Exactly one visual source must be set: a composition and an asset together, or
            // neither of them, both throw.
            bool composed = m.VisualComposition.Length > 0, prebuilt = m.VisualAsset.Length > 0;
            if (composed == prebuilt) throw new InvalidDataException("Module visual must be a composition or an asset.");
            if (m.Solids.Count == 0 || m.Solids.Count > MaxSolids) throw new InvalidDataException("Invalid module solids.");
            w.Write(m.Id); w.Write(m.Kind); AgentProtocol.WriteVec(w, m.BoundsMin); AgentProtocol.WriteVec(w, m.BoundsMax);
            w.Write(m.Solids.Count);
            foreach (var s in m.Solids)
            {
                Text(s.Id);
                w.Write(s.Id); AgentProtocol.WriteVec(w, s.Center); AgentProtocol.WriteVec(w, s.Size);
                w.Write(s.RotationX); w.Write(s.RotationY); w.Write(s.RotationZ); w.Write(s.RotationW);
            }
            WriteFaces(w, m.TerrainFaces); WriteFaces(w, m.ModuleFaces); WriteFaces(w, m.HostFaces);
            // Tag byte 1 marks a composition and 2 marks an asset; Read switches on the same
            // values.
            w.Write((byte)(composed ? 1 : 2));
            if (composed) { Text(m.VisualComposition); w.Write(m.VisualComposition); }
            else
            {
                Text(m.VisualAsset); Text(m.VisualManifest); Text(m.VisualPrefab); Text(m.VisualMesh); Hash64(m.VisualTexture);
                if (m.VisualVertices <= 0) throw new InvalidDataException("Invalid module visual.");
                w.Write(m.VisualAsset); w.Write(m.VisualManifest); w.Write(m.VisualPrefab); w.Write(m.VisualMesh); w.Write(m.VisualTexture);
                w.Write(m.VisualVertices);
                AgentProtocol.WriteVec(w, m.VisualCenter);
                AgentProtocol.WriteVec(w, m.VisualSize);
            }
        }
    }

    /// <summary>
    /// Consumes fields in exactly the order Write emits them. Text and Hash64 return their
    /// argument, so each value is checked as it is read.
    /// </summary>
    private static ModuleCatalogView Read(BinaryReader r)
    {
        ModuleCatalogView c = new() { Id = Text(r.ReadString()), Hash = Hash64(r.ReadString()) };
        int n = Count(r, MaxModules, 1);
        HashSet<string> seen = new(StringComparer.Ordinal);
        for (int i = 0; i < n; i++)
        {
            ModuleView m = new() { Id = Text(r.ReadString()), Kind = Text(r.ReadString()) };
            if (!seen.Add(m.Id)) throw new InvalidDataException("Duplicate module.");
            m.BoundsMin = AgentProtocol.ReadVec(r); m.BoundsMax = AgentProtocol.ReadVec(r);
            // Solid count must lie in 1..32; each solid's rotation is read as four doubles in X,
            // Y, Z, W order.
            for (int sn = Count(r, MaxSolids, 1), si = 0; si < sn; si++) m.Solids.Add(new ModuleSolidView
            {
                Id = Text(r.ReadString()), Center = AgentProtocol.ReadVec(r), Size = AgentProtocol.ReadVec(r),
                RotationX = r.ReadDouble(), RotationY = r.ReadDouble(), RotationZ = r.ReadDouble(), RotationW = r.ReadDouble()
            });
            m.TerrainFaces = ReadFaces(r);
            m.ModuleFaces = ReadFaces(r);
            m.HostFaces = ReadFaces(r);
            // Any tag other than 1 or 2 fails, so the two visual forms stay mutually exclusive
            // after reading.
            switch (r.ReadByte())
            {
                case 1: m.VisualComposition = Text(r.ReadString()); break;
                case 2:
                    m.VisualAsset = Text(r.ReadString()); m.VisualManifest = Text(r.ReadString()); m.VisualPrefab = Text(r.ReadString()); m.VisualMesh = Text(r.ReadString()); m.VisualTexture = Hash64(r.ReadString());
                    m.VisualVertices = r.ReadInt32();
                    if (m.VisualVertices <= 0) throw new InvalidDataException("Invalid module visual.");
                    m.VisualCenter = AgentProtocol.ReadVec(r);
                    m.VisualSize = AgentProtocol.ReadVec(r);
                    break;
                default: throw new InvalidDataException("Invalid module visual.");
            }
            c.Modules.Add(m);
        }
        return c;
    }

    /// <summary>
    /// Allows from zero to 32 faces; each face's solid and face names are checked before they are
    /// written.
    /// </summary>
    private static void WriteFaces(BinaryWriter w, List<ModuleFaceView> faces)
    {
        if (faces.Count > MaxFaces) throw new InvalidDataException("Invalid module faces.");
        w.Write(faces.Count);
        foreach (var f in faces) { Text(f.Solid); Text(f.Face); w.Write(f.Solid); w.Write(f.Face); }
    }

    private static List<ModuleFaceView> ReadFaces(BinaryReader r)
    {
        int n = Count(r, MaxFaces, 0);
        List<ModuleFaceView> faces = new(n);
        for (int i = 0; i < n; i++) faces.Add(new ModuleFaceView { Solid = Text(r.ReadString()), Face = Text(r.ReadString()) });
        return faces;
    }

    /// <summary>
    /// Reads an Int32 and requires min &lt;= n &lt;= max. For example, with min 1 and max 4, a
    /// stored 0 or 5 throws.
    /// </summary>
    private static int Count(BinaryReader r, int max, int min)
    {
        int n = r.ReadInt32();
        if (n < min || n > max) throw new InvalidDataException($"Invalid module catalog count {n}."); return n;
    }

    private static string Text(string value)
    {
        // Accepts a value only if it is non-empty, at most 192 characters, and has no leading or
        // trailing whitespace, so " wall" is rejected.
        if (string.IsNullOrEmpty(value) || value.Length > MaxText || value.Trim() != value) throw new InvalidDataException("Invalid module catalog text."); return value;
    }

    private static string Hash64(string hash)
    {
        // Requires exactly 64 lowercase hex digits; an uppercase 'A' or a 63-character string
        // throws.
        if (hash == null || hash.Length != 64 || hash.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) throw new InvalidDataException("Invalid module catalog hash.");
        return hash;
    }
}

public static class NpcSpeechKeys
{
    /// <summary>
    /// Marker ends with a space, and TryParse searches for it directly after the speaker's closing
    /// bracket.
    /// </summary>
    public const string Marker = "@npc.say ", Rule = "rule", Greeting = "greeting", Name = "name", Job = "job", Target = "target", Building = "building",
        Workplace = "workplace", Carry = "carry", Amount = "amount", Settlement = "settlement", TooFar = "too_far", Fallback = "fallback";
    public const string RuleSection = "speech", GreetingSection = "speech_greeting", ResourceSection = "speech_resource",
        BuildingSection = "speech_building", JobSection = "speech_job", WordSection = "speech_word";
    public static string Format(string speaker, IEnumerable<KeyValuePair<string, string>> fields)
    {
        StringBuilder sb = new($"[{speaker}] {Marker}"); bool first = true;
        foreach (var f in fields.Where(f => !string.IsNullOrEmpty(f.Value)).OrderBy(f => f.Key, StringComparer.Ordinal))
        { if (!first) sb.Append(';'); first = false; sb.Append(f.Key).Append('=').Append(Uri.EscapeDataString(f.Value)); }
        return sb.ToString();
    }

    /// <summary>
    /// On failure, prefix and fields may hold partial results. Keys are taken as they stand, values
    /// are unescaped, and a repeated key keeps its last value. A pair with no '=' or an empty key
    /// fails the whole line, and the line succeeds only if it has a rule field.
    /// </summary>
    public static bool TryParse(string line, out string prefix, out Dictionary<string, string> fields)
    {
        prefix = ""; fields = new(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(line) || line[0] != '[') return false;
        // at points at the ']', so prefix runs up to and including the "] " that follows the
        // speaker.
        int at = line.IndexOf("] " + Marker, StringComparison.Ordinal);
        if (at < 0) return false; prefix = line.Substring(0, at + 2);
        foreach (var pair in line.Substring(at + 2 + Marker.Length).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        { int eq = pair.IndexOf('='); if (eq <= 0) return false; fields[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1)); }
        return fields.ContainsKey(Rule);
    }

    /// <summary>
    /// Treats a null from lookup as a miss. The rule text comes from the speech section and falls
    /// back to the raw rule id. A too_far rule skips the greeting. Otherwise the greeting falls
    /// back to the "default" entry, then to empty, and the final Trim removes the joining space
    /// when the greeting is empty.
    /// </summary>
    public static string Render(IReadOnlyDictionary<string, string> fields, Func<string, string, string> lookup)
    {
        string Get(string key) => fields.TryGetValue(key, out string? value) ? value : "";
        string id = Get(Rule), rule = lookup(RuleSection, id) ?? id;
        if (id == TooFar) return Fill(rule, fields, lookup);
        return (Fill(lookup(GreetingSection, Get(Greeting)) ?? lookup(GreetingSection, "default") ?? "", fields, lookup) + " " +
            Fill(rule, fields, lookup)).Trim();
    }

    /// <summary>
    /// Returns a template without '{' unchanged. Otherwise every placeholder's replacement, lookups
    /// included, is computed even if the template does not use it.
    /// </summary>
    private static string Fill(string template, IReadOnlyDictionary<string, string> fields, Func<string, string, string> lookup)
    {
        string Get(string key) => fields.TryGetValue(key, out string? value) ? value : "";
        if (template.IndexOf('{') < 0) return template;
        string name = Get(Name), job = Get(Job), workplace = Get(Workplace);
        // A missing name becomes the word "unknown" and a missing job becomes "helper".
        return template.Replace("{name}", name.Length > 0 ? name : Word(lookup, "unknown"))
            .Replace("{job}", Term(lookup, JobSection, Job, job.Length > 0 ? job : "helper"))
            .Replace("{target}", Term(lookup, ResourceSection, "item", Get(Target)))
            .Replace("{building}", Term(lookup, BuildingSection, Building, Get(Building)))
            .Replace("{workplace}", workplace.Length > 0 ? Term(lookup, BuildingSection, Building, workplace)
                : Word(lookup, "my_workplace"))
            .Replace("{carry}", CarryText(lookup, Get(Carry), Get(Amount)))
            .Replace("{settlement}", Get(Settlement));
    }

    /// <summary>
    /// Adds a count only when carry is set and amount parses as an invariant integer above 1. For
    /// example, carry=wood and amount=3 give "3× " followed by wood's term, while amount 1 or "x"
    /// gives the term alone.
    /// </summary>
    private static string CarryText(Func<string, string, string> lookup, string carry, string amount)
    {
        string item = Term(lookup, ResourceSection, "item", carry);
        return carry.Length > 0 && int.TryParse(amount, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int count) && count > 1
                ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "× " + item : item;
    }

    /// <summary>
    /// An empty id uses the section's "*" entry, then the word "something". Otherwise it tries the
    /// section, then nameSection, then the id with underscores turned into spaces, so an unknown
    /// iron_ore becomes "iron ore".
    /// </summary>
    private static string Term(Func<string, string, string> lookup, string section, string nameSection, string id)
    {
        if (id.Length == 0) return lookup(section, "*") ?? Word(lookup, "something");
        return lookup(section, id) ?? lookup(nameSection, id) ?? id.Replace('_', ' ');
    }
    /// <summary>
    /// Falls back to the key itself, so an empty word table still produces readable text.
    /// </summary>
    private static string Word(Func<string, string, string> lookup, string key) => lookup(WordSection, key) ?? key;
}

/// <summary>
/// Place is the client's name for BuildGoal (all materials at hand, go and build), and Research
/// its name for BuildWorksite (a workshop that a later craft needs). Trade is chosen by the client
/// itself.
/// </summary>
public enum PlayerChainAction
{
    Gather,
    Buy,
    Craft,
    BuildWorksite,
    BuildGoal,
    Trade,
    /// <summary>
    /// These aliases share values with BuildGoal and BuildWorksite, so comparisons treat Place and
    /// BuildGoal, and Research and BuildWorksite, as the same action.
    /// </summary>
    Place = BuildGoal,
    Research = BuildWorksite
}

public sealed class PlayerChainStep
{
    public PlayerChainAction Action;
    public string Item = "", WorksiteId = "", RecipeId = "";
    public int Amount;
    /// <summary>
    /// Joins the fields with spaces and trims the ends, so Gather of 5 wood with empty ids prints
    /// "Gather wood 5", although empty fields in the middle still leave double spaces.
    /// </summary>
    public override string ToString() => $"{Action} {Item} {Amount} {WorksiteId} {RecipeId}".Trim();
}
