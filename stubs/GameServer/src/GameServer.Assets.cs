// Stand-in for the game server: the HTTP asset gateway the client's local profile names
// (http://127.0.0.1:5080/a/b/). The art is not in the tree, so it serves blank placeholder bundles
// (zip archives, the Unity stand-in's bundle format) of the asset paths the client loads by name:
// the character bodies, the item, resource and designer models and the animation catalog. The
// release index lists each bundle with its real size and SHA-256, so the client's download and
// verification (VerifiedAssetBundleCache) run as they would against the real gateway.
using System.IO.Compression;
using System.Security.Cryptography;
using forever.Goap.Authority;
using forever.Networking.Equipment;
using forever.RuntimeSupport;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace forever.Stubs.GameServer;

public sealed partial class GameServer
{
    private const string AnimationCatalog = "assets/thirdparty/quaternius/animationcatalog.json";
    private readonly Dictionary<string, byte[]> assetFiles = new(StringComparer.Ordinal);
    private WebApplication? gateway;

    public int AssetPort { get; private set; }

    private void StartAssetGateway()
    {
        var bundles = new JArray
        {
            Bundle("characters", CharacterAppearanceCatalog.Bodies.Select(CharacterBodyAssets.AssetPath)),
            Bundle("animations", new[] { AnimationCatalog }),
            Bundle("designer", DesignerModels())
        };
        assetFiles["index.json"] = System.Text.Encoding.UTF8.GetBytes(new JObject { ["bundles"] = bundles }.ToString());

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.AssetPort}");
        gateway = builder.Build();
        gateway.MapGet("/a/b/{file}", (string file) => assetFiles.TryGetValue(file, out var bytes)
            ? Results.Bytes(bytes, file.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream")
            : Results.NotFound());
        gateway.StartAsync().GetAwaiter().GetResult();
        AssetPort = new Uri(gateway.Urls.First()).Port;
        log($"[GameServer] asset gateway http://127.0.0.1:{AssetPort}/a/b/ ({bundles.Count} bundles)");
    }

    /// <summary>The designer models: equipment, resources, crafted placements, the chest and the ground bag.</summary>
    private static IEnumerable<string> DesignerModels() => EquipmentCatalog.All.Select(item => item.AssetKey)
        .Concat(ItemModelCatalog.ResourceModels.Values).Concat(CraftedPlacement.ItemByAsset.Keys)
        .Append(EquipmentCatalog.ChestAssetKey).Append(ItemModelCatalog.GroundBagAssetKey)
        .Distinct().Select(ItemModelCatalog.PrefabPathOf);

    /// <summary>A placeholder bundle: one blank entry per asset path (the animation catalog holds no libraries).</summary>
    private JObject Bundle(string name, IEnumerable<string> assets)
    {
        var paths = assets.Distinct().ToArray();
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var path in paths)
            {
                using var entry = new StreamWriter(zip.CreateEntry(path).Open());
                if (path == AnimationCatalog) entry.Write("{\"Libraries\":[]}");
            }
        byte[] bytes = stream.ToArray();
        assetFiles[name + ".bundle"] = bytes;
        return new JObject
        {
            ["name"] = name, ["file"] = name + ".bundle", ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            ["size"] = bytes.Length, ["assets"] = new JArray(paths)
        };
    }

    private void StopAssetGateway() => gateway?.StopAsync().GetAwaiter().GetResult();
}
