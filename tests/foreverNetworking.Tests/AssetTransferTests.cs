/*
 * Checks the chunked transfer of asset metadata. Item model metadata reassembles in whatever order
 * its chunks arrive and fails on a hash mismatch. Buildable metadata must arrive in order and can
 * carry a server error instead of data. Both assemblers get the same fixed time and return a
 * result per chunk; the last result reports Complete or Failed.
 */
using forever.Networking.Assets;
using forever.Networking.Equipment;

namespace foreverNetworking.Tests;

public class AssetTransferTests
{
    /// <summary>
    /// A fixed time passed to every Accept call, so results never depend on the clock.
    /// </summary>
    private static readonly DateTime Now = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);

    private static NetAssetDataSet ModelAssets()
    {
        var set = new NetAssetDataSet();
        foreach (var name in ItemAssetMetadataProtocol.ModelAssetNames)
            set.Assets.Add(new NetAssetData { Id = Guid.NewGuid().ToString("D"), Name = name, assetBundleName = "items", provenanceJson = new string('p', 2000) });
        return set;
    }

    [Fact]
    public void ItemModelsReassembleOutOfOrderAndCorruptionFails()
    {
        var assets = ModelAssets();
        var chunks = ItemAssetMetadataProtocol.EncodeAssets(Guid.NewGuid(), assets);
        Assert.True(chunks.Count > 1);
        var assembler = new ItemAssetMetadataAssembler();
        ItemAssetMetadataResult result = null;
        // The chunks are fed in reverse, so the last Accept call receives the first chunk.
        foreach (var chunk in chunks.Reverse()) result = assembler.Accept(chunk, Now);
        Assert.Equal(ItemAssetMetadataStatus.Complete, result.Status);
        Assert.Equal(assets.Assets.Select(a => a.Name), result.Assets.Assets.Select(a => a.Name));

        var again = ItemAssetMetadataProtocol.EncodeAssets(Guid.NewGuid(), assets).Select(c => (byte[])c.Clone()).ToList();
        // One byte just past the first chunk's data header is inverted, so the reassembled payload
        // fails its hash.
        again[0][ItemAssetMetadataProtocol.DataHeaderBytes + 3] ^= 0xFF;
        // The same assembler is reused; this transfer carries a new id.
        foreach (var chunk in again) result = assembler.Accept(chunk, Now);
        Assert.Equal(ItemAssetMetadataStatus.Failed, result.Status);
        Assert.Equal("hash_mismatch", result.Reason);
    }

    private static NetAssetDataSet Buildables(int count)
    {
        var set = new NetAssetDataSet();
        // A fixed seed keeps the provenance bytes, and so the chunk split, the same on every run.
        var random = new Random(5);
        for (int i = 0; i < count; i++)
        {
            // 300 random bytes per asset, base64-encoded, give 400 assets enough bulk to span
            // several chunks.
            var noise = new byte[300]; random.NextBytes(noise);
            set.Assets.Add(new NetAssetData { Id = Guid.NewGuid().ToString("D"), Name = "house_" + i, assetBundleName = "buildings", isBuildable = true, provenanceJson = Convert.ToBase64String(noise) });
        }
        return set;
    }

    [Fact]
    public void BuildablesReassembleInOrderRefuseDisorderAndReportErrors()
    {
        var chunks = BuildableAssetsProtocol.EncodeAssets(Guid.NewGuid(), Buildables(400));
        Assert.True(chunks.Count > 1);
        var assembler = new BuildableAssetsAssembler();
        ItemAssetMetadataResult result = null;
        foreach (var chunk in chunks) result = assembler.Accept(chunk, Now);
        Assert.Equal(ItemAssetMetadataStatus.Complete, result.Status);
        Assert.Equal(400, result.Assets.Assets.Count);

        var disordered = BuildableAssetsProtocol.EncodeAssets(Guid.NewGuid(), Buildables(400));
        // A new transfer that opens with its second chunk is refused as out of order.
        Assert.Equal("chunk_order", assembler.Accept(disordered[1], Now).Reason);

        // An error message fails the assembly with the server's reason as given.
        var error = assembler.Accept(BuildableAssetsProtocol.EncodeError(Guid.NewGuid(), "catalog_unavailable"), Now);
        Assert.Equal(ItemAssetMetadataStatus.Failed, error.Status);
        Assert.Equal("catalog_unavailable", error.Reason);
    }
}
