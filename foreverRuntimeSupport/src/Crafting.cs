using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace forever.RuntimeSupport;

public enum PlayerCraftAction : byte
{
    None,
    List,
    Start,
    Cancel,
    // The live automation lists and starts under these names; a journaled craft intent's
    // outcome comes back as the answer to Start.
    Catalog = List,
    RequestCraft = Start,
    Establish = Start
}

public enum PlayerCraftContext : byte
{
    Inventory,
    Worksite
}

public enum PlayerCraftPhase : byte
{
    None,
    Idle,
    Working,
    Completing,
    Completed,
    Cancelled,
    Failed,
    // The automation waits for a finished job under these names.
    Done = Completed,
    Result = Completed
}

/// <summary>An item of a recipe or request; Owned is what the player holds, -1 when unknown.</summary>
public sealed class PlayerCraftItem
{
    public string Key { get; set; } = "";
    public int Amount { get; set; }
    public int Owned { get; set; } = -1;
}

/// <summary>A recipe as offered to the player: per cycle its inputs and outputs, and the tools it needs once.</summary>
public sealed class PlayerCraftRecipeView
{
    public string Id { get; set; } = "";
    public double SecondsPerCycle { get; set; }
    public List<PlayerCraftItem> Inputs { get; set; } = new List<PlayerCraftItem>();
    public List<PlayerCraftItem> Tools { get; set; } = new List<PlayerCraftItem>();
    public List<PlayerCraftItem> Outputs { get; set; } = new List<PlayerCraftItem>();

    /// <summary>Fewer owned than the cycles need (a tool is needed once); an unknown count is missing.</summary>
    public bool IsMissing(PlayerCraftItem item, bool tool, int cycles) => item.Owned < (tool ? 1L : (long)item.Amount * cycles);

    public bool HasAll(int cycles) => !Inputs.Any(i => IsMissing(i, false, cycles)) && !Tools.Any(t => IsMissing(t, true, cycles));

    internal bool Valid() =>
        Wire.Text(Id, 80) && Id.Length > 0 && Wire.Finite(SecondsPerCycle) && SecondsPerCycle >= 0
        && new[] { Inputs, Tools, Outputs }.All(items => items != null && items.Count <= 32
            && items.All(i => i != null && Wire.Text(i.Key, 80) && i.Key.Length > 0 && i.Amount >= 0 && i.Owned >= -1));
}

/// <summary>A legacy craft request (packet 64): list the recipes, start one, or cancel the current job.</summary>
public sealed class PlayerCraftRequest : WireMessage<PlayerCraftRequest>
{
    public PlayerCraftAction Action { get; set; }
    public PlayerCraftContext Context { get; set; }
    /// <summary>The worksite's site in the worksite context.</summary>
    public Guid SiteId { get; set; }
    public string Recipe { get; set; } = "";
    public int Cycles { get; set; }

    internal override bool Valid() =>
        Action != PlayerCraftAction.None && Enum.IsDefined(Action) && Enum.IsDefined(Context) && Wire.Text(Recipe, 80)
            && Cycles >= 0 && Cycles <= CraftClientIntent.MaxCycles;
}

/// <summary>
/// The answer to a craft request: the recipes of the inventory or a worksite with the
/// player's counts, or the outcome of a start or cancel. Reason is "ok" on success.
/// </summary>
public sealed class PlayerCraftCatalog : WireMessage<PlayerCraftCatalog>
{
    public PlayerCraftAction Action { get; set; }
    public PlayerCraftContext Context { get; set; }
    public Guid SiteId { get; set; }
    public string WorksiteId { get; set; } = "";
    public string Reason { get; set; } = "";
    public bool InventoryKnown { get; set; }
    /// <summary>The server takes starts as journaled intents (CraftClientIntent) bound to DefinitionHash.</summary>
    public bool CraftV2Available { get; set; }
    public string DefinitionHash { get; set; } = "";
    public List<PlayerCraftRecipeView> Recipes { get; set; } = new List<PlayerCraftRecipeView>();

    [JsonIgnore]
    public bool Succeeded => Reason == "ok";

    internal override bool Valid() =>
        Enum.IsDefined(Action) && Enum.IsDefined(Context) && Wire.Text(WorksiteId, 80) && Wire.Text(Reason, 130)
            && Wire.Text(DefinitionHash, 128) && Recipes != null && Recipes.Count <= 512 && Recipes.All(r => r != null && r.Valid());
}

/// <summary>The player's current craft job as the server reports it.</summary>
public sealed class PlayerCraftStatus : WireMessage<PlayerCraftStatus>
{
    public Guid JobId { get; set; }
    public bool Active { get; set; }
    public PlayerCraftPhase Phase { get; set; }
    public string Recipe { get; set; } = "";
    public int Cycles { get; set; }
    /// <summary>The worksite's kind, "" in the inventory.</summary>
    public string Worksite { get; set; } = "";
    /// <summary>0 to 1.</summary>
    public float Progress { get; set; }
    public double ElapsedSeconds { get; set; }
    public double DurationSeconds { get; set; }
    /// <summary>The materials in and out, as display text.</summary>
    public string Inputs { get; set; } = "";
    public string Outputs { get; set; } = "";

    internal override bool Valid() =>
        Enum.IsDefined(Phase) && Wire.Text(Recipe, 120) && Wire.Text(Worksite, 80) && Wire.Text(Inputs, 2000)
            && Wire.Text(Outputs, 2000) && Cycles >= 0 && Progress >= 0 && Progress <= 1
            && Wire.Finite(ElapsedSeconds) && Wire.Finite(DurationSeconds) && ElapsedSeconds >= 0 && DurationSeconds >= 0;
}

/// <summary>
/// A craft start journaled until the server's final result (packet BuildingStructureIntent).
/// Its id is a version-7 GUID of its issue time, and it names the catalog definition it was
/// chosen from, so a server with other recipes refuses it instead of guessing.
/// </summary>
public sealed class CraftClientIntent : WireMessage<CraftClientIntent>
{
    internal const int MaxCycles = 10;

    public Guid Id { get; set; }
    public long IssuedUtcTicks { get; set; }
    public PlayerCraftContext Context { get; set; }
    public Guid SiteId { get; set; }
    public string Recipe { get; set; } = "";
    public int Cycles { get; set; }
    public string DefinitionHash { get; set; } = "";

    /// <summary>The issue time in UTC ticks, whole milliseconds (what the id can carry).</summary>
    public static long IssueTime(DateTime utcNow) => utcNow.Ticks - utcNow.Ticks % TimeSpan.TicksPerMillisecond;

    public static Guid NewId(long issuedUtcTicks) => Guid.CreateVersion7(new DateTimeOffset(issuedUtcTicks, TimeSpan.Zero));

    internal override bool Valid() =>
        Id != Guid.Empty && IssuedUtcTicks > 0 && Enum.IsDefined(Context) && Wire.Text(Recipe, 80) && Recipe.Length > 0
            && Cycles >= 1 && Cycles <= MaxCycles && Wire.Text(DefinitionHash, 128) && DefinitionHash.Length > 0
            && (Context == PlayerCraftContext.Inventory) == (SiteId == Guid.Empty);
}

public sealed class CraftClientIntentResult : RequestResult<CraftClientIntentResult> { }

/// <summary>The craft intents of one login.</summary>
public sealed class CraftRequestJournal : RequestJournal<CraftRequestRecord, CraftClientIntentResult>
{
    public CraftRequestJournal(string directory, BuildingRequestIdentity identity, int capacity)
        : base(directory, identity, capacity, "craft_request") { }

    public static string DefaultDirectory() => Path.Combine(RuntimePaths.DataDirectory(), "craft_requests");

    protected override Guid RequestId(byte[] request) => CraftClientIntent.Decode(request).Id;
}
