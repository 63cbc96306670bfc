/*
 * Checks that character motion and work share one packed integer, and that asset provenance grants
 * distribution only for current sources with a matching preview. It also checks that a netcode
 * refusal blocks login until a recheck, and how Unity asset paths are normalized. The helpers
 * build provenance JSON from parts so each case can change a single field.
 */
using System.IO;
using System.Text;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;

public class PresentationRuleTests
{
    [Fact]
    public void MotionStateCarriesMotionAndWorkInOneInteger()
    {
        // JumpSequence 257 comes back as 1, so only its low eight bits are kept; the work action
        // rides in the same integer.
        int packed = CharacterWorkAnimation.Pack(new CharacterMotionSnapshot(CharacterPosture.Crawling, true, true, 257), CharacterWorkAction.Craft);
        var motion = CharacterMotionSnapshot.Unpack(packed);
        Assert.Equal((CharacterPosture.Crawling, true, true, 1), (motion.Posture, motion.Grounded, motion.Rolling, motion.JumpSequence));
        Assert.Equal(CharacterWorkAction.Craft, CharacterWorkAnimation.Unpack(packed));
        // Zero unpacks to standing, not grounded and no work, so an empty field is a valid state.
        Assert.Equal((CharacterPosture.Standing, false, CharacterWorkAction.None), (CharacterMotionSnapshot.Unpack(0).Posture, CharacterMotionSnapshot.Unpack(0).Grounded, CharacterWorkAnimation.Unpack(0)));
        // Forcing the low four bits on gives a value Unpack refuses, and 0x7F in the third byte is
        // likewise refused as a work action.
        Assert.Throws<FormatException>(() => CharacterMotionSnapshot.Unpack(packed | 0xF));
        Assert.Throws<FormatException>(() => CharacterWorkAnimation.Unpack(0x7F << 16));
    }

    /// <summary>
    /// Returns 64 copies of one character, the length of a hex SHA-256 digest.
    /// </summary>
    static string Hash(char c) => new string(c, 64);

    static string Provenance(Guid id, string sources, string preview = "") =>
        "{\"assetId\":\"" + id + "\",\"sources\":[" + sources + "]" + preview + "}";

    /// <summary>
    /// A source can be marked not for runtime distribution or superseded, the two ways it stops
    /// counting.
    /// </summary>
    static string Source(string runtimePath, bool runtime = true, string superseded = "null") =>
        "{\"packageKey\":\"pack\",\"publisher\":\"P\",\"licenseId\":\"CC-BY-4.0\",\"runtimePath\":\"" + runtimePath + "\",\"runtimeFileSha256\":\"" + Hash('a') +
        "\",\"allowGameUse\":true,\"allowRuntimeDistribution\":" + (runtime ? "true" : "false") + ",\"supersededAtUtc\":" + superseded + "}";

    [Fact]
    public void ProvenanceGrantsDistributionOnlyWithCurrentEvidence()
    {
        var id = Guid.NewGuid();
        string preview = ",\"preview\":{\"assetId\":\"" + id + "\",\"assetPath\":\"assets/x.prefab\",\"runtimePath\":\"assets/x_icon.png\",\"rendererVersion\":\"1\",\"inputSha256\":\"" +
            Hash('b') + "\",\"outputSha256\":\"" + Hash('c') + "\",\"sourceBindings\":[{\"runtimePath\":\"assets/x.fbx\",\"sha256\":\"" + Hash('a') +
            "\"},{\"runtimePath\":\"assets/x.fbx.meta\",\"sha256\":\"" + Hash('d') + "\"}]}";
        // The second source is both superseded and not distributable, so only the first may be
        // used.
        string json = Provenance(id, Source("assets/x.fbx") + "," + Source("assets/old.fbx", false, "\"2024-01-01T00:00:00Z\""), preview);
        var document = AssetProvenanceDocument.Parse(json);
        var sources = document.RequireDistribution(id, AssetDistribution.ClientIcon);
        Assert.Equal("assets/x.fbx", Assert.Single(sources).RuntimePath);
        // Validate accepts an asset path that differs only in letter case.
        AssetPreviewMetadata.FromProvenance(json)!.Validate(id, "ASSETS/x.prefab", sources);

        // A preview for another asset id, or one checked against sources that do not match its
        // bindings, is refused.
        Assert.Throws<InvalidDataException>(() => document.Preview!.Validate(Guid.NewGuid(), "assets/x.prefab", sources));
        Assert.Throws<InvalidDataException>(() => document.Preview!.Validate(id, "assets/x.prefab", document.Sources.GetRange(1, 1)));
        // Distribution is refused for an unknown id, for an empty source list, and when the only
        // source forbids runtime distribution.
        Assert.Throws<InvalidDataException>(() => document.RequireDistribution(Guid.NewGuid(), AssetDistribution.ClientMesh));
        Assert.Throws<InvalidDataException>(() => AssetProvenanceDocument.Parse(Provenance(id, "")).RequireDistribution(id, AssetDistribution.ClientMesh));
        Assert.Throws<InvalidDataException>(() => AssetProvenanceDocument.Parse(Provenance(id, Source("assets/x.fbx", false))).RequireDistribution(id, AssetDistribution.ClientMesh));
        // A one-character hash where 64 characters are expected is a format error.
        Assert.Throws<FormatException>(() => AssetProvenanceDocument.Parse(json.Replace(Hash('c'), "c")));
        Assert.Null(AssetPreviewMetadata.FromProvenance(Provenance(id, "")));
    }

    [Fact]
    public void ServerRefusalBlocksLoginUntilAnotherServerIsChosen()
    {
        // A mismatch naming a server netcode one ahead marks this client outdated and blocks
        // login; Recheck lifts the block.
        ClientUpdateCheck.ReportServerMismatch(NetcodeInfo.FormatMismatch(NetcodeInfo.Version + 1, NetcodeInfo.Version));
        Assert.True(ClientUpdateCheck.LoginBlocked);
        Assert.Equal(ClientUpdateState.ClientOutdated, ClientUpdateCheck.State);
        ClientUpdateCheck.Recheck();
        Assert.False(ClientUpdateCheck.LoginBlocked);

        // Backslashes become forward slashes and the path is lower-cased.
        Assert.Equal("assets/designer/a.prefab", UnityAssetPaths.PrefabPath("Assets\\Designer/a.prefab"));
        // A bare body key resolves to that body's prefab asset path.
        Assert.Equal(CharacterBodyAssets.AssetPath("ursa_goat"), UnityAssetPaths.PrefabPath("ursa_goat"));
    }
}
