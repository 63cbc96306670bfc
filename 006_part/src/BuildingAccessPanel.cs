/*
 * Runs a screen-space Unity IMGUI panel for viewing and editing the builder or worker access list
 * of a building site, with the list split into pages. Open records the character's scope and
 * generation and queues the first query. Receive only copies payloads into a bounded concurrent
 * queue, using interlocked counters so it can run outside the frame loop. Process runs each frame:
 * it revalidates the context, drains the queue, accepts only the page that answers the pending
 * query, and sends or times out that query. Draw renders the page, nearby candidates and paging
 * buttons, and submits at most one change per frame. All state is static, and ClosePanel and
 * ResetSession reset it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using forever.RuntimeSupport;

/// Screen-space selector for the builder and worker lists of a construction site.
public static class BuildingAccessPanel
{
    /// <summary>
    /// Limit on pages waiting in the queue; a Receive that would make it 17 is dropped and flagged
    /// as invalid.
    /// </summary>
    private const int MaxQueuedPages = 16;
    private const int MaxCandidates = 24;
    /// <summary>
    /// World-unit radius for nearby candidates, compared squared (400) against squared distances.
    /// </summary>
    private const float CandidateRadius = 20.0f;
    /// <summary>
    /// Minimum gap in seconds between sends, enforced through nextSend.
    /// </summary>
    private const float QueryInterval = 0.30f;
    /// <summary>
    /// Seconds a sent query may wait for its page before it is dropped with an error.
    /// </summary>
    private const float QueryTimeout = 8.0f;
    /// <summary>
    /// Tagged with the scope and generation current at receive time, so Process can discard pages
    /// belonging to another character.
    /// </summary>
    private sealed class Incoming { public byte[]? Payload; public string Scope = string.Empty; public long Generation; }
    private struct Candidate { public Guid Id; public string Name; public float Distance; }
    /// <summary>
    /// Filled by Receive and drained by Process or ClearIncoming; queued tracks how many items it
    /// holds.
    /// </summary>
    private static readonly ConcurrentQueue<Incoming> incoming = new();
    /// <summary>
    /// Principals observed from accepted pages, used to hide candidates that are already listed;
    /// cleared on close.
    /// </summary>
    private static readonly BuildingAccessListedPrincipals listed = new();
    /// <summary>
    /// queued counts queued pages; invalid is a 0/1 flag that Receive sets and Process clears.
    /// </summary>
    private static int queued, invalid;
    /// <summary>
    /// sent means the pending query has gone out and is awaiting its page.
    /// </summary>
    private static bool open, sent;
    private static TargetingOverlay.Focus target;
    /// <summary>
    /// building holds focus.Building.BuildingId and site holds focus.Building.Id; both must still
    /// match in Process.
    /// </summary>
    private static Guid building, site;
    private static string? scope;
    private static long generation;
    private static BuildingAccessList list = BuildingAccessList.Builders;
    /// <summary>
    /// pending is the query awaiting a page; current is the query behind the page shown, or being
    /// loaded, and supplies its After cursor.
    /// </summary>
    private static BuildingAccessQuery? pending, current;
    private static BuildingAccessPage? page;
    private static string? error;
    /// <summary>
    /// nextSend is the earliest real time at which a send may happen; sentAt is when the last send
    /// went out.
    /// </summary>
    private static float nextSend, sentAt;
    private static Vector2 scroll = Vector2.zero;

    public static bool IsOpen => open;

    public static void Open(TargetingOverlay.Focus focus)
    {
        // Refuses to open without building rights, a building with non-empty ids, and reach.
        if (!GoapClientView.BuildingRightsActive
            || focus.Building == null || focus.Building.Id == Guid.Empty || focus.Building.BuildingId == Guid.Empty
            || !ObjectInteractionMenu.InReach(focus))
        {
            SimpleChatHandler.AddWarning(Localization.Ui("interaction_unavailable"));
            return;
        }

        // Scope and generation are captured before opening and compared on every later
        // tick. A new or reconnected character therefore invalidates the UI.
        if (!BuildingRequestClient.TryCurrentIdentity(out BuildingRequestIdentity identity, out long currentGeneration))
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_character_required"));
            return;
        }
        ClientInputFocus.PrepareModalSwitch(true);

        target = focus;
        building = focus.Building.BuildingId;
        site = focus.Building.Id;
        scope = identity.Scope;
        generation = currentGeneration;
        list = BuildingAccessList.Builders;
        scroll = Vector2.zero;
        // Zero lets the first Process call send the query at once.
        nextSend = 0f;
        open = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Always starts on the first page of the builders list.
        Query(list, Guid.Empty);
    }

    /// Queues a received page for the next Process call.
    public static void Receive(byte[] payload)
    {
        // Without a current identity the payload is dropped silently, with no warning.
        if (!ClientLogin.TryGetBuildingIdentity(out BuildingRequestIdentity identity, out long currentGeneration))
        {
            return;
        }
        // Payloads outside 69..4197 bytes only set the invalid flag, which Process later reports
        // as a single warning.
        if (payload is null || payload.Length < 69 || payload.Length > 4197)
        {
            System.Threading.Interlocked.Exchange(ref invalid, 1);
            return;
        }
        // Increments first and rolls back on overflow, so the count never stays above 16; for
        // example 16 becomes 17, then returns to 16 and the page is rejected.
        if (System.Threading.Interlocked.Increment(ref queued) > MaxQueuedPages)
        {
            System.Threading.Interlocked.Decrement(ref queued);
            System.Threading.Interlocked.Exchange(ref invalid, 1);
            return;
        }
        // The payload is cloned so later changes to the caller's array cannot alter the queued
        // page.
        incoming.Enqueue(new Incoming { Payload = (byte[])payload.Clone(), Scope = identity.Scope, Generation = currentGeneration });
    }

    public static void Process()
    {
        if (!open)
        {
            // While closed, anything that arrives is discarded.
            ClearIncoming();
            return;
        }

        // Revalidate the same identity and world object every game frame. Rank removal,
        // walking away or a reconnection immediately closes the panel and ignores pages.
        if (!GoapClientView.BuildingRightsActive
            || !BuildingRequestClient.TryCurrentIdentity(out BuildingRequestIdentity identity, out long currentGeneration)
            || identity.Scope != scope || currentGeneration != generation
            || target.Building == null || target.Building.Id != site || target.Building.BuildingId != building
            || !ObjectInteractionMenu.InReach(target))
        {
            ClosePanel();
            ClearIncoming();
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ClosePanel();
            ClearIncoming();
            return;
        }

        // Exchange reads and clears the flag in one step, so any number of bad pages between
        // frames yields one warning.
        if (System.Threading.Interlocked.Exchange(ref invalid, 0) != 0)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_access_bad_page"));
        }
        while (incoming.TryDequeue(out Incoming? item))
        {
            // Every dequeue decrements queued, keeping it equal to the queue length.
            System.Threading.Interlocked.Decrement(ref queued);
            if (item is null || item.Scope != scope || item.Generation != generation)
            {
                continue; // Never apply a page that crosses character boundaries.
            }
            // With no query pending, pages are dropped, including duplicates after one has been
            // accepted.
            if (pending is null)
            {
                continue;
            }
            BuildingAccessPage decoded;
            // A payload that fails decoding with a FormatException is warned about and skipped.
            try { decoded = BuildingAccessPage.Decode(item.Payload!); }
            catch (FormatException)
            {
                SimpleChatHandler.AddWarning(Localization.Ui("building_access_bad_page"));
                continue;
            }
            BuildingAccessQuery q = decoded.Query;
            // All six fields must match; the Id is a fresh Guid for each Query, so responses to
            // earlier queries never match.
            bool matches = q.Id == pending.Id && q.Building == pending.Building && q.Site == pending.Site
                && q.List == pending.List && q.After == pending.After && q.Version == pending.Version;
            if (!matches)
            {
                continue; // Late or mismatched response for another query.
            }
            // Accepting clears pending, so any further queued pages this frame are skipped by the
            // null check above.
            page = decoded;
            listed.Observe(decoded);
            current = pending;
            pending = null;
            sent = false;
        }

        if (pending is null)
        {
            return;
        }
        // Sends each query once; throttling means a query made at 10.1 after a send at 10.0 waits
        // until 10.3.
        if (!sent && Time.realtimeSinceStartup >= nextSend)
        {
            // A failed send drops the query; Draw shows the error key only while no page is
            // present.
            if (!GameClient.RequestBuildingAccessPage(pending))
            {
                error = "building_access_request_failed";
                pending = null;
                return;
            }
            sent = true;
            sentAt = Time.realtimeSinceStartup;
            nextSend = sentAt + QueryInterval;
        }
        // For example, a query sent at 5.0 is abandoned at 13.0 and the error is shown.
        if (sent && Time.realtimeSinceStartup - sentAt >= QueryTimeout)
        {
            pending = null;
            sent = false;
            error = "building_access_request_failed";
        }
    }

    /// <summary>
    /// Replaces both queries and clears the page and error, so Draw shows loading and any response
    /// still in flight stops matching; 2 is the Version that a page must echo.
    /// </summary>
    private static void Query(BuildingAccessList selected, Guid after)
    {
        list = selected;
        current = new BuildingAccessQuery(Guid.NewGuid(), building, site, list, after, 2);
        pending = current;
        page = null;
        error = null;
        sent = false;
        scroll = Vector2.zero;
    }

    /// <summary>
    /// Returns whether the panel was drawn; the last clicked row in a frame wins, and the change is
    /// sent only after the layout area ends.
    /// </summary>
    public static bool Draw()
    {
        if (!open)
        {
            return false;
        }

        // The panel is capped to the screen minus a 20-pixel margin and centred; a 600-wide screen
        // gives width 580 at x 10.
        float width = Mathf.Min(620, Screen.width - 20);
        float height = Mathf.Min(650, Screen.height - 20);
        Rect bounds = new((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        GUI.Box(bounds, Localization.Ui("building_access_title"));
        GUILayout.BeginArea(new Rect(bounds.x + 12f, bounds.y + 30f, bounds.width - 24f, bounds.height - 40f));
        // Rich text is off, so names appear literally rather than as markup.
        GUIStyle wrapped = new(GUI.skin.label) { wordWrap = true, richText = false };
        GUILayout.Label(target.Building != null ? target.Building.Describe() : Localization.Ui("unknown"), wrapped);

        BuildingClientAction? action = null;
        Guid principal = Guid.Empty;
        Guid grant = Guid.Empty;

        if (page is null)
        {
            GUILayout.Label(Localization.Ui(error ?? "building_access_loading"), wrapped);
        }
        else if (page.Status != BuildingAccessStatus.Ok)
        {
            // NotShared and RateLimited get their own messages; every other non-Ok status shares
            // one.
            string key = page.Status == BuildingAccessStatus.NotShared ? "building_access_public"
                : page.Status == BuildingAccessStatus.RateLimited ? "building_access_rate_limited"
                : "building_access_unavailable";
            GUILayout.Label(Localization.Ui(key), wrapped);
        }
        else
        {
            // Switching lists restarts paging from the first page.
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Localization.Ui("building_access_builders")))
            {
                Query(BuildingAccessList.Builders, Guid.Empty);
            }
            if (GUILayout.Button(Localization.Ui("building_access_workers")))
            {
                Query(BuildingAccessList.Workers, Guid.Empty);
            }
            GUILayout.EndHorizontal();

            // Checked again because a list button above may have cleared page by calling Query
            // this frame.
            if (page is not null)
            {
                GUILayout.Label(Localization.Ui(list == BuildingAccessList.Builders ? "building_access_builders_help" : "building_access_workers_help"), wrapped);
                // A local copy keeps the lambda and loops on this snapshot.
                var displayed = page;
                scroll = GUILayout.BeginScrollView(scroll);
                GUILayout.Label(Localization.Ui("building_access_existing"), wrapped);
                if (displayed.Entries.Count == 0)
                {
                    GUILayout.Label(Localization.Ui("building_access_empty"), wrapped);
                }
                foreach (BuildingAccessEntry entry in displayed.Entries)
                {
                    // Revoking carries the entry's Grant along with its Principal.
                    if (GUILayout.Button(Localization.Ui("building_access_revoke") + ": " + Label(entry.Principal, entry.Name, list)))
                    {
                        action = list == BuildingAccessList.Builders
                            ? BuildingClientAction.RemoveBuilder : BuildingClientAction.RemoveWorker;
                        principal = entry.Principal;
                        grant = entry.Grant;
                    }
                }
                GUILayout.Label(Localization.Ui("building_access_nearby"), wrapped);
                // Builders are chosen from remote players and workers from NPCs.
                var candidates = Nearby(list);
                // Exclude rows that are still valid for the displayed snapshot. This prevents a
                // no-op duplicate action while retaining a row until the next query observes it.
                candidates.RemoveAll(candidate => displayed.Lists(candidate.Id) || listed.Contains(candidate.Id));
                if (candidates.Count == 0)
                {
                    GUILayout.Label(Localization.Ui("building_access_no_nearby"), wrapped);
                }
                foreach (Candidate candidate in candidates)
                {
                    if (GUILayout.Button(Localization.Ui(list == BuildingAccessList.Builders ? "building_access_invite" : "building_access_order")
                        + ": " + Label(candidate.Id, candidate.Name, list)))
                    {
                        action = list == BuildingAccessList.Builders
                            ? BuildingClientAction.AddBuilder : BuildingClientAction.AddWorker;
                        principal = candidate.Id;
                    }
                }
                GUILayout.EndScrollView();

                GUILayout.BeginHorizontal();
                // First appears only when the current query did not start at the beginning.
                if (current!.After != Guid.Empty && GUILayout.Button(Localization.Ui("building_access_first")))
                {
                    Query(list, Guid.Empty);
                }
                if (displayed.HasMore && GUILayout.Button(Localization.Ui("building_access_next")))
                {
                    // The last entry's Principal becomes the After cursor for the next page.
                    Query(list, displayed.Entries[displayed.Entries.Count - 1].Principal);
                }
                GUILayout.EndHorizontal();
            }
        }
        // Refresh is offered only when nothing is pending and reloads from the same cursor.
        if (pending is null && GUILayout.Button(Localization.Ui("building_access_refresh")))
        {
            Query(list, current?.After ?? Guid.Empty);
        }
        if (GUILayout.Button(Localization.Ui("close")))
        {
            ClosePanel();
        }
        GUILayout.EndArea();

        // Checking open skips the action if Close was clicked this frame; the panel closes only
        // when the request is accepted.
        if (open && action.HasValue && page is not null && page.Status == BuildingAccessStatus.Ok)
        {
            bool workers = action == BuildingClientAction.AddWorker || action == BuildingClientAction.RemoveWorker;
            // The site id is passed only for worker actions; builder actions pass Guid.Empty.
            if (GameClient.RequestBuildingAccessChange(action.Value, building, workers ? site : Guid.Empty, principal, grant))
            {
                ClosePanel();
            }
        }
        return true;
    }

    private static List<Candidate> Nearby(BuildingAccessList selected)
    {
        List<Candidate> result = new();
        // With no active character there is no origin, so the list is empty.
        if (ClickToBuild.Active == null || ClickToBuild.Active.Character == null)
        {
            return result;
        }

        Vector3 origin = ClickToBuild.Active.Character.position;
        float radius = CandidateRadius * CandidateRadius;
        IEnumerable<NetEntityUpdateHandler.RemoteEntity> source = selected == BuildingAccessList.Builders
            ? NetEntityUpdateHandler.RemotePlayers() : NetEntityUpdateHandler.Npcs();
        // The local character is excluded; an unparsable local id becomes Guid.Empty, which is
        // already filtered.
        Guid localId = Guid.TryParse(NetEntityUpdateHandler.LocalCharacterId, out Guid parsedLocal) ? parsedLocal : Guid.Empty;
        foreach (NetEntityUpdateHandler.RemoteEntity entry in source)
        {
            if (!Guid.TryParse(entry.Id, out Guid id) || id == Guid.Empty || id == localId)
            {
                continue;
            }
            float distance = (entry.Position - origin).sqrMagnitude;
            // Non-finite distances, entries out of range and duplicate ids are skipped; for
            // duplicates the first one seen is kept.
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance > radius || result.Exists(item => item.Id == id))
            {
                continue;
            }
            // Insert in deterministic nearest-first order, keeping at most MaxCandidates rows.
            Candidate candidate = new() { Id = id, Name = BuildingAccessPage.SafeName(entry.Name), Distance = distance };
            // Linear insertion: for distances [4, 9], a candidate at 6 gets index 1, giving [4, 6,
            // 9]; an index of 24 is not inserted, and a 25th row is removed.
            int index = 0;
            while (index < result.Count && Compare(result[index], candidate) < 0)
            {
                index++;
            }
            if (index < MaxCandidates)
            {
                result.Insert(index, candidate);
                if (result.Count > MaxCandidates)
                {
                    result.RemoveAt(MaxCandidates);
                }
            }
        }
        return result;
    }

    private static int Compare(Candidate left, Candidate right)
    {
        int byDistance = left.Distance.CompareTo(right.Distance);
        // Ties in distance are ordered by Guid, so the order stays the same across frames.
        return byDistance == 0 ? left.Id.CompareTo(right.Id) : byDistance;
    }

    // Entries may arrive without a name. Fall back to the loaded player or NPC directory,
    // then to the localized unknown label; the UUID is always shown.
    private static string Label(Guid id, string? name, BuildingAccessList selected)
    {
        if (string.IsNullOrEmpty(name))
        {
            // The directory lookup uses the hyphenated "D" form, and a name that is found is
            // passed through SafeName.
            name = selected == BuildingAccessList.Builders
                ? NetEntityUpdateHandler.TryGetPlayerName(id.ToString("D"), out name)
                    ? BuildingAccessPage.SafeName(name) : ""
                : NetEntityUpdateHandler.TryGetNpcName(id.ToString("D"), out name)
                    ? BuildingAccessPage.SafeName(name) : "";
        }
        if (string.IsNullOrEmpty(name))
        {
            name = Localization.Ui("unknown");
        }
        // The result looks like name · xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
        return name + " · " + id.ToString("D");
    }

    public static void ClosePanel()
    {
        // Closing twice does nothing; the queue is not cleared here, so callers clear it as
        // needed.
        if (!open)
        {
            return;
        }
        open = false;
        target = default;
        page = null;
        listed.Clear();
        pending = null;
        current = null;
        scope = null;
        generation = 0;
        // The current gameplay frame is consumed before the cursor goes back to locked and hidden.
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(CursorLockMode.Locked, false);
    }

    /// Called on logout/disconnect so the panel and any queued pages never cross an
    /// account or cache-scope boundary.
    public static void ResetSession()
    {
        ClosePanel();
        ClearIncoming();
        // Also clears the invalid flag, so a bad page from the old session never raises a warning
        // in the next one.
        System.Threading.Interlocked.Exchange(ref invalid, 0);
    }

    private static void ClearIncoming()
    {
        // Each item removed decrements queued, matching the increments made in Receive.
        while (incoming.TryDequeue(out _))
        {
            System.Threading.Interlocked.Decrement(ref queued);
        }
    }
}
