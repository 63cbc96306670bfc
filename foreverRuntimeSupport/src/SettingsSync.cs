using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>
/// One settings document on the wire. A null Content means "not sent": a request, a
/// manifest entry or an unchanged reply that carries only the hash.
/// </summary>
public sealed class SettingsDocumentData
{
    public string Name { get; set; } = "";
    public string? Content { get; set; }
    public string Hash { get; set; } = "";
}

public enum SettingsSyncAction
{
    None,
    Download,
    Upload
}

/// <summary>Wire format, canonical form and hashes of the synchronized settings documents.</summary>
public static class SettingsSync
{
    /// <summary>The per-account documents a client keeps in step with the server.</summary>
    public static readonly IReadOnlyList<string> UserDocumentNames = new[] { "graphics", "ui", "controls", "designer", "interactions" };

    static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    static readonly JsonLoadSettings Strict = new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error };

    public static bool IsUserDocument(string? name) => name != null && UserDocumentNames.Contains(name);

    /// <summary>Stored per account but written only by the server (the defaults acknowledgement).</summary>
    public static bool IsServerOwnedUserDocument(string? name) => name == "defaults_ack";

    /// <summary>UTF-8 JSON array of {name, content?, hash}.</summary>
    public static byte[] Encode(IEnumerable<SettingsDocumentData> documents)
    {
        var array = new JArray();
        foreach (SettingsDocumentData document in documents)
        {
            var entry = new JObject { ["name"] = document.Name };
            if (document.Content != null) entry["content"] = document.Content;
            entry["hash"] = document.Hash ?? "";
            array.Add(entry);
        }
        return StrictUtf8.GetBytes(array.ToString(Formatting.None));
    }

    /// <summary>Throws on anything but an array of documents with a name.</summary>
    public static List<SettingsDocumentData> Decode(byte[] payload)
    {
        var array = Parse(StrictUtf8.GetString(payload)) as JArray
            ?? throw new InvalidDataException("Settings payload is not a document list.");
        var documents = new List<SettingsDocumentData>();
        foreach (JToken token in array)
        {
            if (!(token is JObject entry) || entry["name"]?.Type != JTokenType.String || ((string)entry["name"]!).Length == 0
                || entry["content"] is JToken content && content.Type != JTokenType.String && content.Type != JTokenType.Null
                || entry["hash"] is JToken hash && hash.Type != JTokenType.String)
                throw new InvalidDataException("Invalid settings document entry.");
            documents.Add(new SettingsDocumentData
            {
                Name = (string)entry["name"]!, Content = (string?)entry["content"], Hash = (string?)entry["hash"] ?? ""
            });
        }
        return documents;
    }

    /// <summary>Lower-case hex SHA-256 of the UTF-8 text.</summary>
    public static string Hash(string content) =>
        Convert.ToHexString(SHA256.HashData(StrictUtf8.GetBytes(content))).ToLowerInvariant();

    /// <summary>As Hash, refusing content longer than maxChars.</summary>
    public static string Hash(string content, int maxChars)
    {
        if (content.Length > maxChars) throw new FormatException("settings_document_too_large");
        return Hash(content);
    }

    /// <summary>
    /// The one text form of a JSON object: properties sorted ordinally at every level, no
    /// whitespace. Duplicate property names and anything but an object are refused.
    /// </summary>
    public static string Canonicalize(string json)
    {
        var root = Parse(json) as JObject ?? throw new FormatException("A settings document must be a JSON object.");
        return Sorted(root).ToString(Formatting.None);
    }

    /// <summary>Strict JSON: duplicate names refused, dates and numbers kept as written.</summary>
    internal static JToken Parse(string json)
    {
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        JToken token = JToken.ReadFrom(reader, Strict);
        if (reader.Read()) throw new JsonReaderException("Unexpected content after the JSON value.");
        return token;
    }

    static JToken Sorted(JToken token) => token switch
    {
        JObject obj => new JObject(obj.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new JProperty(p.Name, Sorted(p.Value)))),
        JArray array => new JArray(array.Select(Sorted)),
        _ => token.DeepClone()
    };

    /// <summary>
    /// Three-way choice from the local content hash, the hash both sides last agreed on (base)
    /// and the server's hash: a side that alone changed since the base wins; when both changed,
    /// the server wins.
    /// </summary>
    public static SettingsSyncAction Decide(string? userHash, string? baseHash, string? serverHash)
    {
        if (userHash == serverHash) return SettingsSyncAction.None;
        if (userHash == null) return SettingsSyncAction.Download;
        if (serverHash == null) return SettingsSyncAction.Upload;
        return serverHash == baseHash ? SettingsSyncAction.Upload : SettingsSyncAction.Download;
    }
}
