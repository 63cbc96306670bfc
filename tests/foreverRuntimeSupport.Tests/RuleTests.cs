/*
 * Checks small pure rules of the client runtime support: command-line option lookup and asset URL
 * checks, camera distance toggling and preference bounds, build placement keys, rotation steps and
 * building assignment, and trunk reach and harvest tool choice. Each test feeds literal inputs and
 * compares them against hand-worked results, so the expected values below double as worked
 * examples. The first test writes the static RuntimePaths.FallbackAssetUrl. The class therefore
 * sits in the RuntimePaths collection: xUnit runs the tests of one collection one after another,
 * so no other test in it sees that value change midway.
 */
using System.Numerics;
using forever.RuntimeSupport;

[Collection("RuntimePaths")]
public class RuleTests
{
    [Fact]
    public void CommandLineOptionsWinAndAssetUrlsMustBeHttp()
    {
        string path = Path.Combine(Path.GetTempPath(), "bot.key");
        Assert.Equal(path, RuntimePaths.ClientIdentityPath(new[] { "client", "-clientIdentity", path }));
        Assert.Equal(Path.Combine(RuntimePaths.ConfigurationDirectory(), "identity.key"), RuntimePaths.ClientIdentityPath(new[] { "client" }));
        // An absent flag yields null, while a flag given last with no value after it yields an
        // empty string, so callers can tell the two apart.
        Assert.Null(RuntimePaths.Option(new[] { "client" }, "-serverProfile"));
        Assert.Equal("", RuntimePaths.Option(new[] { "client", "-serverProfile" }, "-serverProfile"));

        RuntimePaths.FallbackAssetUrl = RuntimePaths.AssetUrlForHost("game.example");
        // With no -assetBundleBaseUrl argument, the fallback set on the line above is used.
        Assert.Equal("http://game.example:5080/a/b/", RuntimePaths.AssetBaseUri(new[] { "client" }).AbsoluteUri);
        // The command-line URL wins over the fallback, and a trailing slash is added to it.
        Assert.Equal("https://cdn.example/x/", RuntimePaths.AssetBaseUri(new[] { "client", "-assetBundleBaseUrl", "https://cdn.example/x" }).AbsoluteUri);
        // Refused are non-HTTP schemes, a URL with no scheme and a URL that carries user
        // credentials.
        foreach (string refused in new[] { "ftp://cdn.example/a/", "file:///tmp/assets/", "cdn.example/a/", "http://user:pw@cdn.example/" })
            Assert.Throws<ArgumentException>(() => RuntimePaths.ValidateAssetUri(refused));
    }

    [Fact]
    public void CameraPreferencesToggleAndBound()
    {
        float previous = 0f;
        // previous starts at 0. Toggling away from 12 returns 0 and leaves 12 in previous, so the
        // next toggle from 0 brings 12 back.
        Assert.Equal(0f, ClientCameraPreferences.ToggleDistance(12f, ref previous, 6f, 40f));
        Assert.Equal(12f, ClientCameraPreferences.ToggleDistance(0f, ref previous, 6f, 40f));
        previous = 0f;
        // With nothing stored, toggling from 0 falls back to the lower bound, 6.
        Assert.Equal(6f, ClientCameraPreferences.ToggleDistance(0f, ref previous, 6f, 40f));
        Assert.True(ThirdPersonCameraSettings.Keys.All(key => ThirdPersonCameraSettings.IsValid(key, ThirdPersonCameraSettings.Default(key))));
        Assert.False(ThirdPersonCameraSettings.IsValid("cameraFollowDelay", float.NaN));
        Assert.False(ClientCameraPreferences.IsValidMaxZoom(5f) || ClientCameraPreferences.IsValidSensitivity(6f));
    }

    [Fact]
    public void PlacementKeysStepsAndAssignments()
    {
        Assert.Equal(BuildRotationAxis.Pitch, BuildPlacementControls.Map("End", out int direction, new HashSet<string>()));
        Assert.Equal(-1, direction);
        Assert.Equal(BuildRotationAxis.None, BuildPlacementControls.Map("F", out _, new HashSet<string> { "F" }));
        // 17 moves up to 30. Stepping 165 up reaches 180, which is reported as -180.
        Assert.Equal(30, BuildPlacementControls.Step(17, 1, true, false));
        Assert.Equal(-180, BuildPlacementControls.Step(165, 1, false, true));
        // Flipping adds a half turn and wraps into the signed range: 10 + 180 = 190 becomes -170.
        Assert.Equal(-170, BuildPlacementControls.Flip(10));

        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        // Candidates are counted as distinct buildings: {a, b, a} names two and is ambiguous,
        // while {a, a} collapses to an extension of a.
        Assert.Equal(BuildAssignmentKind.Ambiguous, BuildPlacementControls.Assign(Guid.Empty, false, new List<Guid> { a, b, a }).Kind);
        BuildAssignment one = BuildPlacementControls.Assign(Guid.Empty, false, new List<Guid> { a, a });
        Assert.Equal((BuildAssignmentKind.Extension, a), (one.Kind, one.Building));
        // A true second argument gives a new building even when there is a single candidate.
        Assert.Equal(BuildAssignmentKind.New, BuildPlacementControls.Assign(Guid.Empty, true, new List<Guid> { a }).Kind);
        // A non-empty first argument is kept as the building and overrides the candidate a.
        Assert.Equal(b, BuildPlacementControls.Assign(b, false, new List<Guid> { a }).Building);

        Assert.False(BuildPlacementControls.AllowsPlacementClick(BuildPlacementControls.Resolve(true, false, true)));
        Assert.True(BuildPlacementControls.AllowsPlacementClick(BuildPlacementControls.Resolve(true, true, false)));
        Assert.False(BuildPlacementControls.ModifierHeld(true, false, true, false));

        var draft = new BuildingComponentDraft { Snap = true, Yaw = 190 };
        // With snapping on, 2.7 lands on the half-unit grid at 2.5.
        Assert.Equal(2.5, draft.Position(2.7));
        BuildingClientRequest request = draft.Request(Guid.NewGuid(), "Wall", a, b, 1, 2, 3);
        // The request attaches to site b and carries the yaw normalized from 190 to -170.
        Assert.Equal((BuildingClientAction.AttachComponent, b, -170f), (request.Action, request.Site, request.Yaw));
    }

    [Fact]
    public void TrunkReachAndHarvestTools()
    {
        // Standing 3 m beside a trunk of radius 0.5: 2.5 m to its bark; above its top, measured to the top.
        Assert.Equal(2.5, TrunkReach.Distance(new Vector3(3, 0, 0), Vector3.UnitY, Vector3.Zero, Vector3.UnitY, .5f, 10f), 4);
        Assert.Equal(Math.Sqrt(9 + 16) - .5, TrunkReach.Distance(new Vector3(3, 14, 0), Vector3.UnitY, Vector3.Zero, Vector3.UnitY, .5f, 10f), 4);
        // A point inside the trunk radius (0.2 < 0.5) clamps to zero rather than going negative.
        Assert.Equal(0, TrunkReach.Distance(new Vector3(.2f, 0, 0), Vector3.UnitY, Vector3.Zero, Vector3.UnitY, .5f, 10f));

        Assert.True(HarvestTools.ByHand("Rocks", "river_stone") && !HarvestTools.ByHand("Rocks", "boulder") && !HarvestTools.ByHand("Trees", "deciduous"));
        // Axe is returned even though the first predicate rejects every tool, so that predicate
        // alone does not rule a tool out. The second predicate singles out Axe.
        Assert.Equal("Axe", HarvestTools.UsableTool("Trees", "deciduous", tool => false, tool => tool == "Axe", tool => true));
        // When the third predicate rejects all tools, nothing is returned, even though the other
        // two accept everything.
        Assert.Null(HarvestTools.UsableTool("Trees", "deciduous", tool => true, tool => true, tool => false));
        // For the same 5, the ring shows at 8 but not at 30, and it never shows when the first
        // flag is false.
        Assert.True(WorkRangeRing.ShouldShow(true, 5f, 8f) && !WorkRangeRing.ShouldShow(true, 5f, 30f) && !WorkRangeRing.ShouldShow(false, 5f, 1f));
    }
}
