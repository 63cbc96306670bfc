using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace forever.RuntimeSupport;

/// <summary>One journaled request and the last answer recorded for it.</summary>
public abstract class RequestRecord
{
    public Guid Id { get; init; }
    public byte[] RequestBytes { get; init; } = Array.Empty<byte>();
    /// <summary>The last result recorded; empty until one arrives.</summary>
    public byte[] ResponseBytes { get; init; } = Array.Empty<byte>();
    /// <summary>A final, unambiguous result arrived: the outcome waits for the player's acknowledgement.</summary>
    public bool IsTerminal { get; init; }
    /// <summary>Answers that contradict each other or the request: terminal, but never acknowledged as an outcome.</summary>
    public bool IsConflicted { get; init; }
}

public sealed class BuildingRequestRecord : RequestRecord { }

public sealed class CraftRequestRecord : RequestRecord { }

/// <summary>The journal holds as many open requests as it may.</summary>
public sealed class BuildingRequestCapacityException : InvalidOperationException
{
    public BuildingRequestCapacityException() : base("request_journal_full") { }
}

/// <summary>
/// The durable outbox of one login's requests: a JSON file per identity scope, rewritten whole
/// through a temporary file on every change and deleted when the last record is acknowledged,
/// and held against a second client by an exclusive lock file. A request stays until its final
/// result is recorded and the player has acknowledged it. Errors keep their kinds: a damaged
/// or foreign file is InvalidDataException, a full journal BuildingRequestCapacityException,
/// a contradiction InvalidOperationException with a "{prefix}_..." key.
/// </summary>
public abstract class RequestJournal<TRecord, TResult> : IDisposable
    where TRecord : RequestRecord, new() where TResult : RequestResult<TResult>, new()
{
    /// <summary>Transport and load statuses: evidence that the request is still open, never its outcome.</summary>
    static readonly string[] AmbiguousReasons = { "busy", "rate_limited", "timeout", "unavailable", "server_draining" };

    readonly string path, scope, prefix;
    readonly int capacity;
    readonly FileStream owner;
    List<TRecord> records;
    string written;

    protected RequestJournal(string directory, BuildingRequestIdentity identity, int capacity, string prefix)
    {
        Directory.CreateDirectory(directory);
        path = FileOf(directory, identity);
        scope = identity.Scope;
        this.capacity = capacity;
        this.prefix = prefix;
        owner = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            written = File.Exists(path) ? File.ReadAllText(path) : "";
            records = Parse(written);
            if (records.Count > capacity) throw new BuildingRequestCapacityException();
        }
        catch
        {
            owner.Dispose();
            throw;
        }
    }

    /// <summary>The id of an encoded request; throws FormatException on malformed bytes.</summary>
    protected abstract Guid RequestId(byte[] request);

    public static bool HasIdentity(string directory, BuildingRequestIdentity identity) => File.Exists(FileOf(directory, identity));

    public static bool HasAnyIdentity(string directory) =>
        Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*.journal").Any();

    public static bool IsAmbiguousReason(string reason) => Array.IndexOf(AmbiguousReasons, reason) >= 0;

    public static TResult DecodeResponse(byte[] payload) => RequestResult<TResult>.Decode(payload);

    public IReadOnlyList<TRecord> ReadAll() => records.ToList();

    /// <summary>Journals a request; the same bytes again change nothing, other bytes under its id are refused.</summary>
    public void Add(byte[] request)
    {
        Guid id = RequestId(request);
        TRecord? existing = records.Find(r => r.Id == id);
        if (existing != null)
        {
            if (!existing.RequestBytes.AsSpan().SequenceEqual(request)) throw new InvalidOperationException(prefix + "_conflict");
            return;
        }
        if (records.Count >= capacity) throw new BuildingRequestCapacityException();
        Save(records.Append(new TRecord { Id = id, RequestBytes = (byte[])request.Clone() }).ToList());
    }

    /// <summary>
    /// Records a result for its request and tells whether it ended a pending one. A status or a
    /// repeated answer is kept as evidence; a result for another request's bytes, or a second
    /// different outcome, marks the record conflicted and throws.
    /// </summary>
    public bool RecordResult(byte[] payload)
    {
        TResult result = RequestResult<TResult>.Decode(payload);
        int at = records.FindIndex(r => r.Id == result.Id);
        if (at < 0) throw new InvalidOperationException(prefix + "_unmatched_result");
        TRecord record = records[at];
        bool answersRequest = result.RequestHash.AsSpan().SequenceEqual(SHA256.HashData(record.RequestBytes));
        if (record.IsTerminal && (!result.Final || answersRequest && record.ResponseBytes.AsSpan().SequenceEqual(payload)))
            return false;
        if (record.IsTerminal || !answersRequest)
        {
            Replace(at, new TRecord { Id = record.Id, RequestBytes = record.RequestBytes, IsTerminal = true, IsConflicted = true,
                ResponseBytes = record.IsTerminal ? record.ResponseBytes : payload });
            throw new InvalidOperationException(prefix + "_result_conflict");
        }
        bool terminal = result.Final && !IsAmbiguousReason(result.Reason);
        Replace(at, new TRecord { Id = record.Id, RequestBytes = record.RequestBytes, ResponseBytes = (byte[])payload.Clone(), IsTerminal = terminal });
        return terminal;
    }

    /// <summary>Drops a terminal record the player has seen; an unknown id is already gone.</summary>
    public void Acknowledge(Guid id)
    {
        TRecord? record = records.Find(r => r.Id == id);
        if (record == null) return;
        if (!record.IsTerminal) throw new InvalidOperationException(prefix + "_still_pending");
        Save(records.Where(r => r.Id != id).ToList());
    }

    /// <summary>Throws InvalidDataException when the file is no longer what this journal wrote.</summary>
    public void Verify()
    {
        if ((File.Exists(path) ? File.ReadAllText(path) : "") != written) throw new InvalidDataException(prefix + "_journal_changed");
    }

    public void Dispose() => owner.Dispose();

    void Replace(int at, TRecord record)
    {
        var next = records.ToList();
        next[at] = record;
        Save(next);
    }

    void Save(List<TRecord> next)
    {
        string text = next.Count == 0 ? "" : JsonConvert.SerializeObject(new Stored
        {
            Scope = scope,
            Records = next.Select(r => new StoredRecord
            {
                Id = r.Id, Request = r.RequestBytes, Response = r.ResponseBytes, Terminal = r.IsTerminal, Conflicted = r.IsConflicted
            }).ToList()
        });
        if (text.Length == 0) File.Delete(path);
        else
        {
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text);
            File.Move(temporary, path, true);
        }
        written = text;
        records = next;
    }

    List<TRecord> Parse(string text)
    {
        if (text.Length == 0) return new List<TRecord>();
        try
        {
            Stored stored = JsonConvert.DeserializeObject<Stored>(text) ?? throw new InvalidDataException(prefix + "_journal_invalid");
            if (stored.Scope != scope || stored.Records == null || stored.Records.Any(r => r == null || r.Request == null || r.Response == null
                || RequestId(r.Request) != r.Id || r.Conflicted && !r.Terminal))
                throw new InvalidDataException(prefix + "_journal_invalid");
            return stored.Records.Select(r => new TRecord
            {
                Id = r.Id, RequestBytes = r.Request!, ResponseBytes = r.Response!, IsTerminal = r.Terminal, IsConflicted = r.Conflicted
            }).ToList();
        }
        catch (Exception e) when (e is JsonException || e is FormatException)
        {
            throw new InvalidDataException(prefix + "_journal_invalid", e);
        }
    }

    static string FileOf(string directory, BuildingRequestIdentity identity) => Path.Combine(directory, identity.Scope + ".journal");

    sealed class Stored
    {
        public string Scope { get; set; } = "";
        public List<StoredRecord>? Records { get; set; }
    }

    sealed class StoredRecord
    {
        public Guid Id { get; set; }
        public byte[]? Request { get; set; }
        public byte[]? Response { get; set; }
        public bool Terminal { get; set; }
        public bool Conflicted { get; set; }
    }
}

/// <summary>The building requests of one login.</summary>
public sealed class BuildingRequestJournal : RequestJournal<BuildingRequestRecord, BuildingClientResult>
{
    public BuildingRequestJournal(string directory, BuildingRequestIdentity identity, int capacity)
        : base(directory, identity, capacity, "building_request") { }

    public static string DefaultDirectory() => Path.Combine(RuntimePaths.DataDirectory(), "building_requests");

    protected override Guid RequestId(byte[] request) => BuildingClientRequest.Decode(request).Id;
}
