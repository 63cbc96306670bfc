using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;

namespace forever.Goap.Authority;

/// <summary>
/// The permission policy in force — loaded from an injected Business Central
/// store (<see cref="BusinessCentralPermissionStore"/>), or a local, fixed or
/// empty snapshot. It owns the reload policy and the full-rights override set.
/// </summary>
/// <remarks>
/// <para>Loads are fail-closed and never block the server: a failed attempt
/// keeps the PREVIOUSLY loaded policy until the next attempt SUCCEEDS.
/// <see cref="RefreshInterval"/> is ONLY the success cadence — failures retry
/// after <see cref="RetryInterval"/>.</para>
///
/// <para>The snapshot is published immutably: every gate reads one consistent
/// permission set for its whole validation, reloads swap the reference only on
/// SUCCESS (a failed load never reaches a gate). A group change and a reload
/// are strictly SERIALIZED by one store gate.</para>
/// </remarks>
public sealed class PermissionAuthority : IDisposable
{
    /// <summary>Background load cadence after a successful load.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(60);
    /// <summary>Retry cadence after a failed load.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(15);

    private readonly Action<string> info;
    private readonly Action<string> warn;
    private readonly string[] overrides;
    /// <summary>
    /// Writers replace the whole snapshot object and never mutate it. A reader that takes the
    /// reference once therefore sees one consistent policy.
    /// </summary>
    private volatile PermissionSnapshot snapshot;
    private volatile string source;
    private int loads;
    private int failures;
    private BusinessCentralPermissionStore? store;
    /// <summary>
    /// The maximum count is 1, so any number of RefreshNow calls between loads coalesce into one
    /// early wake.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly CancellationTokenSource cts = new();
    // Serializes a group change with the reload loop's load, so the two never interleave.
    private readonly SemaphoreSlim storeGate = new(1, 1);

    private PermissionAuthority(PermissionSnapshot initial, string source, string[] overrides,
        Action<string> info, Action<string> warn)
    {
        snapshot = initial;
        this.source = source;
        this.overrides = overrides;
        this.info = info;
        this.warn = warn;
    }

    /// <summary>Local mode: a group snapshot built from the explicit admin list
    /// (no store, no reload task).</summary>
    public static PermissionAuthority Local(
        IEnumerable<string> admins, Action<string> info, Action<string> warn)
    {
        return new PermissionAuthority(PermissionSnapshot.ForAdmins(admins), "local",
            Array.Empty<string>(), info, warn);
    }

    /// <summary>
    /// Business Central mode with an injected store. The first load is
    /// ASYNCHRONOUS: the reload task keeps retrying it. Until its first
    /// successful load the authority answers permission questions from the
    /// admin override alone.
    /// </summary>
    public static PermissionAuthority BusinessCentral(
        BusinessCentralPermissionStore store,
        IEnumerable<string> overrides, Action<string> info, Action<string> warn)
    {
        // Blank names are dropped. Until the first load succeeds, the policy is the empty snapshot
        // plus full rights for these names.
        string[] merged = overrides.Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
        var authority = new PermissionAuthority(merged.Length > 0
            ? PermissionSnapshot.Empty.WithFullRights(merged) : PermissionSnapshot.Empty,
            "bc-pending", merged, info, warn);
        if (merged.Length > 0)
            warn("[Permissions] admin override on top of Business Central: full rights for " +
                 string.Join(", ", merged) + ".");
        authority.store = store;
        CancellationToken token = authority.cts.Token;
        // This is fire-and-forget. The loop catches its own failures, and the token keeps it from
        // starting if already cancelled.
        _ = Task.Run(() => authority.RefreshLoop(store, token), token);
        return authority;
    }

    /// <summary>A fixed snapshot with no store and no reload task.</summary>
    public static PermissionAuthority Fixed(PermissionSnapshot snapshot, Action<string> info,
        Action<string> warn)
    {
        return new PermissionAuthority(snapshot ?? throw new ArgumentNullException(nameof(snapshot)),
            "fixed", Array.Empty<string>(), info, warn);
    }

    /// <summary>
    /// An empty snapshot with no admin override and no database work.
    /// </summary>
    public static PermissionAuthority Unavailable(Action<string> info, Action<string> warn)
    {
        return new PermissionAuthority(PermissionSnapshot.Empty, "unavailable", Array.Empty<string>(), info, warn);
    }

    /// <summary>"local" | "fixed" | "unavailable" | "bc-pending" (Business Central, first load unconfirmed) | "bc".</summary>
    public string Source => source;
    public int Loads => Volatile.Read(ref loads);
    /// <summary>Reload attempts that failed.</summary>
    public int Failures => Volatile.Read(ref failures);
    /// <summary>True in Business Central mode (first load pending OR confirmed).</summary>
    public bool IsBusinessCentral => source == "bc" || source == "bc-pending";

    public PermissionSnapshot Snapshot => snapshot;

    // ------------------------------------------------------------------ queries

    public bool Has(string? account, string permission)
        => !string.IsNullOrEmpty(account) && snapshot.Has(account, permission);

    public IReadOnlyCollection<string> PermissionsOf(string? account)
        => !string.IsNullOrEmpty(account) ? snapshot.PermissionsOf(account) : Array.Empty<string>();

    /// <summary>Null for an empty account.</summary>
    public string? GroupOf(string? account)
        => !string.IsNullOrEmpty(account) ? snapshot.GroupOf(account) : null;

    /// <summary>
    /// The "show my permissions" body: lower-cased, Ordinal-ordered,
    /// newline-separated effective rights.
    /// </summary>
    public string Text(string? account)
        => string.Join("\n", PermissionsOf(account).Select(p => p.ToLowerInvariant())
            .OrderBy(p => p, StringComparer.Ordinal));

    // ------------------------------------------------------------------ reload + write

    /// <summary>
    /// Wake the reload task NOW instead of waiting out the next cadence
    /// interval. A full slot means a load is already due.
    /// </summary>
    public void RefreshNow()
    {
        // Two callers can both see a count of 0. The catch absorbs the second Release when the
        // slot is already full.
        try { if (wake.CurrentCount == 0) wake.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Administrator command that assigns a player's group, or removes the
    /// assignment when <paramref name="group"/> is null, through the Business
    /// Central store. It runs under the store gate, so it never interleaves
    /// with a reload, and mirrors the change into the live snapshot.
    /// </summary>
    /// <returns>A stable reason code.</returns>
    public async Task<string> ChangeGroupAsync(string actor, string player, string? group, CancellationToken ct)
    {
        // Linking to cts lets Dispose cancel a change still waiting on the gate or the store.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token);
        await storeGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // The right is checked inside the gate, against the policy current after any in-flight
            // reload. A caller without it gets the same code as an unknown command.
            if (!Has(actor, "admin.groups")) return "command_unknown";
            if (!IsBusinessCentral || store == null) return "group_bc_required";
            if (!BusinessCentralPermissionStore.IsValidPlayerName(player)) return "group_player_invalid";
            // The name comparison ignores case, so a different spelling of the actor's own name is
            // still refused.
            if (player.Equals(actor, StringComparison.OrdinalIgnoreCase)) return "group_self_change_forbidden";
            // FindGroup maps the requested name to the group's canonical spelling, which is what
            // gets stored.
            string? canonical = group == null ? null : snapshot.FindGroup(group);
            // Only a known group other than the Override group may be assigned; a null group is a removal.
            if (group != null && (canonical == null || canonical.Equals("OVERRIDE", StringComparison.OrdinalIgnoreCase)))
                return "group_unknown";
            // The store write comes first; the in-process snapshot then mirrors the new assignment.
            bool changed;
            // If the store call throws, the exception propagates and the snapshot is left
            // untouched. The finally still releases the gate.
            if (canonical != null)
            {
                await store.AssignAsync(player, canonical, linked.Token).ConfigureAwait(false);
                changed = true;
            }
            else
            {
                changed = await store.RemoveAsync(player, linked.Token).ConfigureAwait(false);
            }
            // Overrides are reapplied after the assignment, so an override account keeps full
            // rights whatever group it is given.
            PermissionSnapshot updated = snapshot.WithAssignment(player, canonical);
            snapshot = overrides.Length > 0 ? updated.WithFullRights(overrides) : updated;
            return canonical != null ? "group_assigned" : (changed ? "group_removed" : "group_assignment_absent");
        }
        finally { storeGate.Release(); }
    }

    public void Dispose()
    {
        // Cancelling ends the reload loop, which disposes the store on exit.
        cts.Cancel();
        cts.Dispose();
    }

    // ------------------------------------------------------------------ loader

    private async Task RefreshLoop(BusinessCentralPermissionStore store, CancellationToken token)
    {
        // The loop owns the store and disposes it when it returns.
        using var reload = store;
        bool failing = false;
        while (!token.IsCancellationRequested)
        {
            TimeSpan next = RefreshInterval;
            try
            {
                // Holding the gate for the whole load keeps a loaded snapshot from overwriting a
                // group change made mid-load.
                await storeGate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    PermissionSnapshot loaded = await store.LoadAsync(token).ConfigureAwait(false);
                    // Overrides are layered onto every fresh load, so they survive each reload.
                    snapshot = overrides.Length > 0 ? loaded.WithFullRights(overrides) : loaded;
                    Interlocked.Increment(ref loads);
                    // Success is logged only on the first load or after a failure streak, not
                    // every cadence.
                    if (source != "bc" || failing)
                        info("[Permissions] Loaded from Business Central (default group "
                            + (loaded.DefaultGroup ?? "-") + ").");
                    source = "bc";
                    failing = false;
                }
                finally { storeGate.Release(); }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                // A store-side OperationCanceledException while the token is live lands here and
                // counts as a failure.
                Interlocked.Increment(ref failures);
                next = RetryInterval;
                // Only the first failure of a streak is logged. Until the first success, source is
                // "bc-pending" and only the overrides hold rights.
                if (!failing)
                {
                    Exception err = e.GetBaseException();
                    warn($"[Permissions] Business Central load failed ({err.GetType().Name}: "
                        + $"{err.Message}); " + (source == "bc"
                        ? "keeping the last loaded permissions."
                        : "no elevated rights until it succeeds."));
                }
                failing = true;
            }
            // A timeout and an early wake both lead to the next load. Cancellation ends the loop.
            try { await wake.WaitAsync(next, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }
}
