/*
 * Checks client-side input and presentation rules against fixed outputs. FunctionKeyPressRouter
 * turns key observations into presses that readers consume in a short window, and
 * MotionGestureGate limits prone and roll gestures. The snapshot clock, map view limits and
 * budget, graphics layer ranges, the CharacterSound wire format, and the animation preview and
 * designer catalogs are each pinned to exact results.
 */
using forever.RuntimeSupport;

public class ClientRuleTests
{
    [Fact]
    public void InputGatesDispatchEachPressOnce()
    {
        var keys = new FunctionKeyPressRouter();
        keys.Observe(4, true, 10);
        keys.Observe(4, true, 10);
        // Two observations of the key down at time 10 make one press; both consume calls at time
        // 11 succeed, and one at 12 fails.
        Assert.True(keys.Consume(4, 11) && keys.Consume(4, 11));
        Assert.False(keys.Consume(4, 12));
        keys.Observe(4, true, 13);
        Assert.False(keys.Consume(4, 14), "a key repeat of a held key is no new press");
        keys.Observe(4, false, 14);
        keys.Observe(4, true, 20);
        // A press made at 20 is already gone when consumed at 25.
        Assert.False(keys.Consume(4, 25), "a press nobody asked for expires");

        var gestures = new MotionGestureGate();
        // A press at 1.0 alone does nothing, one at 1.2 fires prone, and another at 1.3 does not
        // fire it again.
        Assert.False(gestures.Prone(false, true, 1.0));
        Assert.True(gestures.Prone(false, true, 1.2));
        Assert.False(gestures.Prone(false, true, 1.3));
        // After Block(true), a roll whose hold began while blocked is refused; letting go clears
        // that, and a fresh hold then rolls.
        gestures.Block(true);
        Assert.False(gestures.Roll(false, true, true, true), "a hold begun behind a panel");
        Assert.False(gestures.Roll(false, false, false, true));
        Assert.True(gestures.Roll(false, true, true, true));
        Assert.False(gestures.Roll(false, true, true, false), "a roll needs a direction");
    }

    [Fact]
    public void ClocksRangesAndSoundsKeepTheirRules()
    {
        var clock = new SnapshotPlaybackClock();
        clock.Observe(100.0, 5.3);
        clock.Observe(100.1, 5.35);
        // Samples pair server 100.0 with local 5.3 and server 100.1 with local 5.35; at local 5.35
        // with a 0.4 delay, render time is 99.7.
        Assert.Equal(100.1 - .4, clock.RenderTime(5.35, .4f), 3); // the newest sample, 0.4 s back
        clock.Reset();
        Assert.False(clock.IsInitialized);

        // An oversized zoom clamps to MaximumRadius for that radius, and a tiny one clamps up to
        // 200.
        Assert.Equal(MapViewLimits.MaximumRadius(97000.0), MapViewLimits.Clamp(1e9f, (float)97000.0));
        Assert.Equal(200f, MapViewLimits.Clamp(10f, 97000f));
        var budget = new MapInteractionBudget();
        Assert.False(budget.LabelsVisible(1f, true));
        Assert.True(budget.LabelsVisible(1.5f, false));
        Assert.True(budget.RefreshOverlay(1.5f, true, true) && !budget.RefreshOverlay(1.51f, true, true));
        // A value of 300 maps to a projection size of 512.
        Assert.Equal(512, MapInteractionBudget.ProjectionSize(300f));

        float[] ranges = new float[5];
        GraphicsDistances.LayerRanges(2 * GraphicsDistances.Default("objectDistance"), GraphicsDistances.Default("grassDistance"), ranges);
        Assert.Equal(new[] { 760f, 300f, 360f, 60f, 55f }, ranges); // trees, bushes, rocks by the object distance; details, grass by the grass distance

        var sound = new CharacterSound { CharacterId = Guid.NewGuid(), Sequence = 7, X = 1.5f, Y = -2f, Z = 6371000f };
        CharacterSound heard = CharacterSound.Decode(sound.Encode());
        Assert.Equal((sound.CharacterId, 7, 1.5f, -2f, 6371000f), (heard.CharacterId, heard.Sequence, heard.X, heard.Y, heard.Z));
        // 31 bytes are too few for a sound, so Decode throws.
        Assert.Throws<FormatException>(() => CharacterSound.Decode(new byte[31]));
    }

    [Fact]
    public void CatalogsFilterOrderAndPlay()
    {
        var catalog = AnimationPreviewCatalog.Parse(
            "{\"Libraries\":[{\"Key\":\"ual\",\"Controller\":\"assets/ual.controller\",\"Clips\":[{\"Name\":\"Idle_Loop\",\"Label\":\"\",\"Length\":2,\"Loop\":true},{\"Name\":\"T_Pose\",\"Label\":\"T pose\",\"Length\":0,\"Loop\":false}]}]}");
        // An empty label falls back to the clip name, while T_Pose keeps its given label.
        Assert.Equal(new[] { "Idle_Loop", "T pose" }, catalog.Entries().Select(e => e.Label));
        Assert.Single(AnimationPreviewCatalog.Filter(catalog.Entries(), "idle"));
        Assert.True(AnimationPreviewCatalog.IsKnownPose("T_Pose"));
        // An unknown top-level property, Extra, makes Parse fail.
        Assert.Throws<FormatException>(() => AnimationPreviewCatalog.Parse("{\"Libraries\":[{\"Key\":\"ual\"}],\"Extra\":1}"));
        // With looping, 1.5 plus 1 passes length 2 and wraps to 0.5; without looping it stops at 2
        // and reports finished.
        Assert.Equal(.5f, AnimationPreviewCatalog.Advance(1.5f, 1f, 2f, true, out bool finished), 4);
        Assert.False(finished);
        Assert.Equal(2f, AnimationPreviewCatalog.Advance(1.5f, 1f, 2f, false, out finished));
        Assert.True(finished);

        string[] assets = { "designer_oak_tree", "designer_Birch_tree", "designer_chest", "designer_bush_small" };
        // The filter ignores case and rows come back ordered by label, so Birch (index 1) precedes
        // oak (index 0); the chest only shows under interior.
        Assert.Equal(new[] { 1, 0 }, DesignerWorkflow.VisibleRows(assets, "TREE", "vegetation").Select(row => row.Index));
        Assert.Equal(new[] { 2 }, DesignerWorkflow.VisibleRows(assets, "", "interior").Select(row => row.Index));
        Assert.Equal(("oak tree", "vegetation"), (DesignerPlacement.Label(assets[0]), DesignerPlacement.Category(assets[0])));
    }
}
