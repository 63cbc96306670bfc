/*
 * Covers the building client protocol and its on-disk journal. BuildingClientRequest must encode
 * to one canonical form and reject non-finite coordinates. BuildingRequestJournal stores encoded
 * requests under a server and account identity and allows one open journal per directory. It keeps
 * each request until a final result has been recorded and then acknowledged, and it refuses
 * results that match no request or contradict a recorded final answer. The last test pins the
 * encoded sizes of results and access pages, how page names are cut, and how listed principals are
 * tracked.
 */
using forever.RuntimeSupport;

public class BuildingTests
{
    /// <summary>
    /// One identity is shared by every test; its Scope also names the journal file inside the
    /// directory.
    /// </summary>
    static readonly BuildingRequestIdentity Identity = new("Game.Example", 27017, new byte[32], "alice", Guid.NewGuid());

    /// <summary>
    /// Large and fractional coordinates show that doubles survive the round trip exactly instead of
    /// being rounded.
    /// </summary>
    static BuildingClientRequest Place() => new()
    {
        Id = Guid.NewGuid(), Action = BuildingClientAction.PlaceBlueprint, IssuedUtcTicks = DateTime.UtcNow.Ticks,
        Worksite = "House", X = 6371000.25, Y = -12.5, Z = 0.125, Yaw = 90f
    };

    [Fact]
    public void RequestRoundTrips()
    {
        BuildingClientRequest request = Place();
        BuildingClientRequest decoded = BuildingClientRequest.Decode(request.Encode());
        Assert.Equal((request.Id, request.Action, request.IssuedUtcTicks, "House", 6371000.25, -12.5, 0.125, 90f),
            (decoded.Id, decoded.Action, decoded.IssuedUtcTicks, decoded.Worksite, decoded.X, decoded.Y, decoded.Z, decoded.Yaw));
        // Re-encoding a decoded request yields identical bytes, so the encoding is canonical.
        Assert.Equal(request.Encode(), decoded.Encode());
        // A NaN coordinate is refused when encoding, not later.
        request.X = double.NaN;
        Assert.Throws<FormatException>(() => request.Encode());
        Assert.Throws<FormatException>(() => BuildingClientRequest.Decode(System.Text.Encoding.UTF8.GetBytes("{\"Id\":1}")));
    }

    [Fact]
    public void JournalKeepsARequestUntilItsOutcomeIsAcknowledged()
    {
        string directory = Path.Combine(Path.GetTempPath(), "forever-tests-" + Guid.NewGuid().ToString("N"));
        byte[] request = Place().Encode();
        Guid id = BuildingClientRequest.Decode(request).Id;
        // With capacity 1, adding the same bytes twice still counts as one request, while a second
        // distinct request exceeds capacity.
        using (var journal = new BuildingRequestJournal(directory, Identity, 1))
        {
            journal.Add(request);
            journal.Add(request);
            Assert.Throws<BuildingRequestCapacityException>(() => journal.Add(Place().Encode()));
            // While one journal holds the directory open, opening another on it throws
            // IOException.
            Assert.Throws<IOException>(() => new BuildingRequestJournal(directory, Identity, 1));
        }
        // The identity stays recorded on disk after the journal is disposed.
        Assert.True(BuildingRequestJournal.HasIdentity(directory, Identity));
        using (var journal = new BuildingRequestJournal(directory, Identity, 1))
        {
            BuildingRequestRecord record = journal.ReadAll().Single();
            Assert.Equal((id, false), (record.Id, record.IsTerminal));
            Assert.Equal(request, record.RequestBytes);
            // Neither a non-final ok nor a final busy makes the record terminal, and RecordResult
            // returns false for both.
            Assert.False(journal.RecordResult(BuildingClientResult.Answer(request, id, false, "ok").Encode()));
            Assert.False(journal.RecordResult(BuildingClientResult.Answer(request, id, true, "busy").Encode()));
            Assert.False(journal.ReadAll().Single().IsTerminal);
            // Acknowledging a record with no terminal result throws.
            Assert.Throws<InvalidOperationException>(() => journal.Acknowledge(id));
            byte[] outcome = BuildingClientResult.Answer(request, id, true, "ok").Encode();
            // The first final ok returns true; the same bytes again return false and change
            // nothing.
            Assert.True(journal.RecordResult(outcome));
            Assert.False(journal.RecordResult(outcome));
            journal.Verify();
            Assert.Equal("ok", BuildingRequestJournal.DecodeResponse(journal.ReadAll().Single().ResponseBytes).Reason);
        }
        // Reopening shows the terminal result survived on disk; acknowledging then removes the
        // record, and with none left the directory holds no identity.
        using (var journal = new BuildingRequestJournal(directory, Identity, 1))
        {
            Assert.True(journal.ReadAll().Single().IsTerminal);
            journal.Acknowledge(id);
            Assert.Empty(journal.ReadAll());
        }
        Assert.False(BuildingRequestJournal.HasAnyIdentity(directory));
    }

    [Fact]
    public void JournalRefusesContradictingAnswers()
    {
        string directory = Path.Combine(Path.GetTempPath(), "forever-tests-" + Guid.NewGuid().ToString("N"));
        using var journal = new BuildingRequestJournal(directory, Identity, 4);
        byte[] request = Place().Encode(), other = Place().Encode();
        Guid id = BuildingClientRequest.Decode(request).Id;
        journal.Add(request);
        // A result whose request is not in the journal throws, with a fixed message key.
        var unmatched = Assert.Throws<InvalidOperationException>(() => journal.RecordResult(BuildingClientResult.Answer(other, Guid.NewGuid(), true, "ok").Encode()));
        Assert.Equal("building_request_unmatched_result", unmatched.Message);
        // A final answer with reason site_blocked also counts as terminal.
        Assert.True(journal.RecordResult(BuildingClientResult.Answer(request, id, true, "site_blocked").Encode()));
        // A later final answer with a different reason throws a conflict, marks the record
        // conflicted, and keeps the first reason.
        var conflict = Assert.Throws<InvalidOperationException>(() => journal.RecordResult(BuildingClientResult.Answer(request, id, true, "ok").Encode()));
        Assert.Equal("building_request_result_conflict", conflict.Message);
        BuildingRequestRecord record = journal.ReadAll().Single();
        Assert.True(record.IsTerminal && record.IsConflicted);
        Assert.Equal("site_blocked", BuildingRequestJournal.DecodeResponse(record.ResponseBytes).Reason);

        // Overwriting the journal file with an empty JSON object makes Verify throw, so Verify
        // checks the file itself and not only what is in memory.
        File.WriteAllText(Path.Combine(directory, Identity.Scope + ".journal"), "{}");
        Assert.Throws<InvalidDataException>(() => journal.Verify());
    }

    [Fact]
    public void ResultsAndAccessPagesKeepTheirSizes()
    {
        byte[] request = Place().Encode();
        // Encoded lengths are pinned: a 130-character reason yields 180 bytes, exactly 128 more
        // than the 52 bytes for the two-character ok.
        Assert.Equal(52, BuildingClientResult.Answer(request, Guid.NewGuid(), true, "ok").Encode().Length);
        Assert.Equal(180, BuildingClientResult.Answer(request, Guid.NewGuid(), true, new string('x', 130)).Encode().Length);
        // A reason with spaces and capitals is not a valid key, so Encode throws.
        Assert.Throws<FormatException>(() => BuildingClientResult.Answer(request, Guid.NewGuid(), true, "Not a key").Encode());

        var query = new BuildingAccessQuery(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), BuildingAccessList.Workers, Guid.NewGuid(), 2);
        // A full page of MaxEntries, each name 60 non-ASCII characters plus a newline.
        var entries = Enumerable.Range(0, BuildingAccessPage.MaxEntries)
            .Select(i => new BuildingAccessEntry { Principal = Guid.NewGuid(), Grant = Guid.NewGuid(), Name = new string('ä', 60) + "\n" }).ToList();
        byte[] full = new BuildingAccessPage(query, BuildingAccessStatus.Ok, true, entries).Encode();
        Assert.Equal(4197, full.Length);
        BuildingAccessPage page = BuildingAccessPage.Decode(full);
        Assert.Equal((query.Id, query.List, query.After, 2, true), (page.Query.Id, page.Query.List, page.Query.After, page.Query.Version, page.HasMore));
        // The decoded name is cut to 48 characters and the trailing newline is gone.
        Assert.Equal(new string('ä', 48), page.Entries[0].Name);
        Assert.True(page.Lists(entries[31].Principal));
        Assert.Equal(69, new BuildingAccessPage(query, BuildingAccessStatus.NotShared, false, new()).Encode().Length);
        // Dropping the last byte makes Decode throw, so page length is checked.
        Assert.Throws<FormatException>(() => BuildingAccessPage.Decode(full[..^1]));

        var listed = new BuildingAccessListedPrincipals();
        listed.Observe(page);
        Assert.True(listed.Contains(entries[0].Principal));
        // An empty page with After set to Guid.Empty, for the same building, site and list,
        // replaces what was observed, so earlier principals are no longer listed.
        listed.Observe(BuildingAccessPage.Decode(new BuildingAccessPage(new BuildingAccessQuery(Guid.NewGuid(), query.Building, query.Site,
            BuildingAccessList.Workers, Guid.Empty, 2), BuildingAccessStatus.Ok, false, new()).Encode()));
        Assert.False(listed.Contains(entries[0].Principal));
    }
}
