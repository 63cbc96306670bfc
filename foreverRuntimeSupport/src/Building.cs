using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace forever.RuntimeSupport;

/// <summary>What a building request asks the server to do.</summary>
public enum BuildingClientAction : byte
{
    PlaceBlueprint = 1,
    ExtendBlueprint,
    AttachComponent,
    Deliver,
    CancelSite,
    DemolishSite,
    AddBuilder,
    RemoveBuilder,
    AddWorker,
    RemoveWorker,
    // The access panel names the four access changes by list, GameClient by their rules:
    // a builder is added by accepting (no site, no grant) and removed by revoking its
    // organisation grant (no site); a worker is invited to the site (site) and removed by
    // re-inviting its organisation (site and grant).
    AcceptInvitation = AddBuilder,
    RevokeOrganization = RemoveBuilder,
    InviteBuilder = AddWorker,
    InviteOrganization = RemoveWorker
}

/// <summary>
/// One building request, journaled by the client and sent until the server's final answer.
/// The worksite, building, site, principal, expected grant and pose are used as the action
/// needs them; for an attached component, Site is the supporting host.
/// </summary>
public sealed class BuildingClientRequest : WireMessage<BuildingClientRequest>
{
    public Guid Id { get; set; }
    public BuildingClientAction Action { get; set; }
    public long IssuedUtcTicks { get; set; }
    public string Worksite { get; set; } = "";
    public Guid Building { get; set; }
    public Guid Site { get; set; }
    public Guid Principal { get; set; }
    public Guid ExpectedGrant { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public float Yaw { get; set; }
    public float Pitch { get; set; }
    public float Roll { get; set; }

    internal override bool Valid() =>
        Id != Guid.Empty && Enum.IsDefined(Action) && IssuedUtcTicks > 0 && Wire.Text(Worksite, 128)
            && new[] { X, Y, Z, Yaw, Pitch, Roll }.All(Wire.Finite);
}

/// <summary>
/// The server's answer to one journaled request (building or craft), bound to the exact bytes
/// it answers by their SHA-256. Binary: id (16), request hash (32), final (1), reason length
/// (1), reason (2..130 lower-case ASCII: "ok" or a refusal or status key), 52..180 bytes.
/// </summary>
public abstract class RequestResult<TSelf> where TSelf : RequestResult<TSelf>, new()
{
    const int HashBytes = 32, MinReason = 2, MaxReason = 130;

    public Guid Id { get; set; }
    public byte[] RequestHash { get; set; } = new byte[HashBytes];
    /// <summary>False while the server still works on the request (a status, not an outcome).</summary>
    public bool Final { get; set; }
    public string Reason { get; set; } = "";

    /// <summary>The server's answer to the request bytes it received.</summary>
    public static TSelf Answer(byte[] requestBytes, Guid id, bool final, string reason) =>
        new TSelf { Id = id, RequestHash = SHA256.HashData(requestBytes), Final = final, Reason = reason };

    public byte[] Encode()
    {
        Wire.Require(Id != Guid.Empty && RequestHash != null && RequestHash.Length == HashBytes && Wire.Key(Reason, MinReason, MaxReason), "request_result_invalid");
        return Id.ToByteArray().Concat(RequestHash).Append((byte)(Final ? 1 : 0)).Append((byte)Reason.Length)
            .Concat(Encoding.ASCII.GetBytes(Reason)).ToArray();
    }

    public static TSelf Decode(byte[] payload)
    {
        Wire.Require(payload != null && payload.Length >= 50 + MinReason && payload.Length == 50 + payload[49] && payload[48] <= 1, "request_result_invalid");
        var result = new TSelf
        {
            Id = new Guid(payload.AsSpan(0, 16)), RequestHash = payload[16..48], Final = payload[48] == 1,
            Reason = Encoding.ASCII.GetString(payload, 50, payload[49])
        };
        Wire.Require(result.Id != Guid.Empty && Wire.Key(result.Reason, MinReason, MaxReason), "request_result_invalid");
        return result;
    }
}

public sealed class BuildingClientResult : RequestResult<BuildingClientResult> { }

/// <summary>Acknowledges terminal results the client has shown: 1 to 64 request ids, 16 bytes each.</summary>
public static class BuildingClientAck
{
    const int MaxIds = 64;

    public static byte[] Encode(Guid[] ids)
    {
        Wire.Require(ids != null && ids.Length > 0 && ids.Length <= MaxIds, "building_ack_invalid");
        return ids.SelectMany(id => id.ToByteArray()).ToArray();
    }

    public static Guid[] Decode(byte[] payload)
    {
        Wire.Require(payload != null && payload.Length > 0 && payload.Length <= 16 * MaxIds && payload.Length % 16 == 0, "building_ack_invalid");
        return payload.Chunk(16).Select(bytes => new Guid(bytes)).ToArray();
    }
}

public enum BuildingRefusalCategory
{
    None,
    Permission,
    Placement,
    Terrain,
    Materials,
    Tools,
    Limit
}

/// <summary>One missing need of a refused request: a material count, or one of several tools.</summary>
public sealed class BuildingResultNeed
{
    public bool Tool { get; set; }
    public int Count { get; set; }
    public string[] Items { get; set; } = Array.Empty<string>();
}

/// <summary>Why a request was refused, sent beside its result for the refusal dialog.</summary>
public sealed class BuildingClientResultDetail : WireMessage<BuildingClientResultDetail>
{
    public Guid Id { get; set; }
    public string Reason { get; set; } = "";
    public BuildingRefusalCategory Category { get; set; }
    /// <summary>The key of what is in the way, or "".</summary>
    public string Blocker { get; set; } = "";
    public List<BuildingResultNeed> Missing { get; set; } = new List<BuildingResultNeed>();

    internal override bool Valid() =>
        Id != Guid.Empty && Wire.Key(Reason, 2, 130) && Enum.IsDefined(Category) && Wire.Key(Blocker, 0, 64)
            && Missing != null && Missing.Count <= 16 && Missing.All(need => need != null && need.Count >= 1 && need.Items != null
                && need.Items.Length >= 1 && need.Items.Length <= 8 && need.Items.All(item => !string.IsNullOrEmpty(item) && item.Length <= 80));
}

/// <summary>
/// The login a building request is made under: server (host, port and its key), account and
/// character. Scope names it in file names and message tags: the lower-case hex SHA-256 of
/// the five, host and account case-insensitive.
/// </summary>
public sealed class BuildingRequestIdentity
{
    public BuildingRequestIdentity(string host, int port, byte[] serverKey, string account, Guid character)
    {
        if (string.IsNullOrWhiteSpace(host) || port < 1 || port > 65535 || serverKey == null || serverKey.Length == 0
            || !AccountNames.IsValid(account) || character == Guid.Empty)
            throw new ArgumentException("Invalid building request identity.");
        Host = host.Trim();
        Port = port;
        Account = account;
        Character = character;
        Scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", Host.ToLowerInvariant(), port,
            Convert.ToBase64String(serverKey), account.ToLowerInvariant(), character.ToString("D"))))).ToLowerInvariant();
    }

    public string Host { get; }
    public int Port { get; }
    public string Account { get; }
    public Guid Character { get; }
    public string Scope { get; }
}

public enum BuildingAccessList : byte
{
    Builders,
    Workers
}

public enum BuildingAccessStatus : byte
{
    Ok,
    NotShared,
    RateLimited,
    Unavailable
}

/// <summary>
/// Asks for one page of a building's builder or worker list after a principal (Guid.Empty for
/// the first page). Binary, 66 bytes: id, building, site, after (16 each), list, version.
/// </summary>
public sealed class BuildingAccessQuery
{
    internal const int Bytes = 66;

    public BuildingAccessQuery(Guid id, Guid building, Guid site, BuildingAccessList list, Guid after, int version)
    {
        Id = id; Building = building; Site = site; List = list; After = after; Version = version;
    }

    public Guid Id { get; }
    public Guid Building { get; }
    public Guid Site { get; }
    public BuildingAccessList List { get; }
    public Guid After { get; }
    public int Version { get; }

    public byte[] Encode()
    {
        Wire.Require(Enum.IsDefined(List) && Version >= 0 && Version <= byte.MaxValue, "building_access_invalid");
        return Id.ToByteArray().Concat(Building.ToByteArray()).Concat(Site.ToByteArray()).Concat(After.ToByteArray())
            .Append((byte)List).Append((byte)Version).ToArray();
    }

    public static BuildingAccessQuery Decode(byte[] payload)
    {
        Wire.Require(payload != null && payload.Length == Bytes, "building_access_invalid");
        var query = new BuildingAccessQuery(new Guid(payload.AsSpan(0, 16)), new Guid(payload.AsSpan(16, 16)), new Guid(payload.AsSpan(32, 16)),
            (BuildingAccessList)payload[64], new Guid(payload.AsSpan(48, 16)), payload[65]);
        Wire.Require(Enum.IsDefined(query.List), "building_access_invalid");
        return query;
    }
}

public sealed class BuildingAccessEntry
{
    public Guid Principal { get; set; }
    /// <summary>The grant that lists the principal; a removal names it.</summary>
    public Guid Grant { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>
/// One page of a list, with the query it answers. Binary: the query (66), status, more flag,
/// count (1 each), then up to 32 entries of principal and grant (16 each), name length (1)
/// and name (up to 96 UTF-8 bytes): 69 to 4197 bytes.
/// </summary>
public sealed class BuildingAccessPage
{
    public const int MaxEntries = 32;
    const int MaxNameBytes = 96;
    static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public BuildingAccessPage(BuildingAccessQuery query, BuildingAccessStatus status, bool hasMore, List<BuildingAccessEntry> entries)
    {
        Query = query; Status = status; HasMore = hasMore; Entries = entries;
    }

    public BuildingAccessQuery Query { get; }
    public BuildingAccessStatus Status { get; }
    public bool HasMore { get; }
    public List<BuildingAccessEntry> Entries { get; }

    public bool Lists(Guid principal) => Entries.Exists(entry => entry.Principal == principal);

    /// <summary>A name fit to show and send: no control characters, trimmed, at most 96 UTF-8 bytes.</summary>
    public static string SafeName(string name)
    {
        string text = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        while (StrictUtf8.GetByteCount(text) > MaxNameBytes)
            text = text.Substring(0, char.IsLowSurrogate(text[^1]) ? text.Length - 2 : text.Length - 1);
        return text;
    }

    public byte[] Encode()
    {
        Wire.Require(Enum.IsDefined(Status) && Entries.Count <= MaxEntries && Entries.All(e => e != null && e.Principal != Guid.Empty), "building_access_invalid");
        var bytes = new List<byte>(Query.Encode()) { (byte)Status, (byte)(HasMore ? 1 : 0), (byte)Entries.Count };
        foreach (BuildingAccessEntry entry in Entries)
        {
            byte[] name = StrictUtf8.GetBytes(SafeName(entry.Name));
            bytes.AddRange(entry.Principal.ToByteArray().Concat(entry.Grant.ToByteArray()).Append((byte)name.Length).Concat(name));
        }
        return bytes.ToArray();
    }

    public static BuildingAccessPage Decode(byte[] payload)
    {
        const int header = BuildingAccessQuery.Bytes + 3;
        Wire.Require(payload != null && payload.Length >= header, "building_access_invalid");
        var query = BuildingAccessQuery.Decode(payload[..BuildingAccessQuery.Bytes]);
        var status = (BuildingAccessStatus)payload[66];
        int count = payload[68], at = header;
        Wire.Require(Enum.IsDefined(status) && payload[67] <= 1 && count <= MaxEntries, "building_access_invalid");
        var entries = new List<BuildingAccessEntry>();
        try
        {
            for (int i = 0; i < count; i++)
            {
                int length = payload[at + 32];
                string name = StrictUtf8.GetString(payload, at + 33, length);
                Wire.Require(length <= MaxNameBytes && SafeName(name) == name, "building_access_invalid");
                entries.Add(new BuildingAccessEntry { Principal = new Guid(payload.AsSpan(at, 16)), Grant = new Guid(payload.AsSpan(at + 16, 16)), Name = name });
                at += 33 + length;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException) { throw new FormatException("building_access_invalid", e); }
        Wire.Require(at == payload.Length && entries.All(e => e.Principal != Guid.Empty), "building_access_invalid");
        return new BuildingAccessPage(query, status, payload[67] == 1, entries);
    }
}

/// <summary>
/// The principals seen on the pages of one list since its first page was fetched, so a
/// nearby candidate already listed on another page is not offered again.
/// </summary>
public sealed class BuildingAccessListedPrincipals
{
    readonly HashSet<Guid> principals = new HashSet<Guid>();
    BuildingAccessQuery? list;

    public void Observe(BuildingAccessPage page)
    {
        BuildingAccessQuery q = page.Query;
        if (list == null || q.After == Guid.Empty || q.List != list.List || q.Building != list.Building || q.Site != list.Site)
            principals.Clear();
        list = q;
        if (page.Status == BuildingAccessStatus.Ok)
            foreach (BuildingAccessEntry entry in page.Entries) principals.Add(entry.Principal);
    }

    public bool Contains(Guid principal) => principals.Contains(principal);

    public void Clear()
    {
        principals.Clear();
        list = null;
    }
}
