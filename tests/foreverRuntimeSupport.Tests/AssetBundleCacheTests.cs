/*
 * Runs VerifiedAssetBundleCache against a loopback HTTP server that serves a release index and two
 * bundles, one of which does not match its index hash. The test pumps the cache's Load enumerator
 * by hand. It then checks that the good bundle's asset reached memory, that the mismatching bundle
 * was refused and left no file in the disk cache, and that loading stopped.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using forever.RuntimeSupport;
using forever.RuntimeSupport.Unity;

/// <summary>Shares RuntimePaths' asset URLs with RuleTests, so the two never run at once.</summary>
[Collection("RuntimePaths")]
public class AssetBundleCacheTests
{
    [Fact]
    public void BundleNotMatchingTheReleaseIndexIsRefused()
    {
        // Each bundle is a zip holding one empty entry; the index gives chests the hash of a
        // different zip, so the served chests bytes can never match.
        byte[] good = Bundle("Assets/Props/Torch.prefab"), bad = Bundle("assets/props/chest.prefab");
        string index = "{\"bundles\":[" + Entry("props", "props.bundle", good, "assets/props/torch.prefab")
            + "," + Entry("chests", "chests.bundle", Bundle("assets/props/other.prefab"), "assets/props/chest.prefab") + "]}";
        var files = new Dictionary<string, byte[]> { ["/a/b/index.json"] = Encoding.UTF8.GetBytes(index), ["/a/b/props.bundle"] = good, ["/a/b/chests.bundle"] = bad };
        // Binding to port 0 lets the system pick a free port, which is read back and released so
        // HttpListener can listen on it.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        int number = ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{number}/" } };
        server.Start();
        // The background loop answers each request from the dictionary, returns 404 for any other
        // path, and runs until the listener is disposed at the end of the test.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                context.Response.StatusCode = files.TryGetValue(context.Request.Url.AbsolutePath, out var body) ? 200 : 404;
                if (body != null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        // A fresh cache directory for each run, so no bundle left by an earlier run can satisfy
        // the hash check.
        UnityEngine.Application.temporaryCachePath = Path.Combine(Path.GetTempPath(), "forever-bundles-" + Guid.NewGuid().ToString("N"));
        RuntimePaths.SelectedAssetUrl = $"http://127.0.0.1:{number}/a/b/";
        try
        {
            var cache = new VerifiedAssetBundleCache();
            string failure = null;
            // Both the ready callback and the failure callback write to failure, so whichever runs
            // last decides the text checked below.
            var load = cache.Load(false, false, () => failure = "ready", message => failure = message, null);
            // Load returns an enumerator that is stepped like a coroutine; it is advanced until it
            // ends or 30 seconds pass.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); load.MoveNext() && DateTime.UtcNow < deadline;) Thread.Sleep(1);

            Assert.StartsWith("Asset bundle chests refused", failure);
            Assert.False(cache.IsReady || cache.IsLoading);
            Assert.Equal("Torch", Assert.IsType<UnityEngine.GameObject>(cache.Memory["assets/props/torch.prefab"]).name);
            Assert.False(cache.Memory.ContainsKey("assets/props/chest.prefab"));
            // The refused bundle must not be stored in the disk cache under the SHA-256 of its
            // bytes.
            Assert.False(File.Exists(Path.Combine(UnityEngine.Application.temporaryCachePath, "assetbundles", Sha256(bad))));
        }
        finally
        {
            // Cleared in finally so tests sharing the RuntimePaths collection never see this
            // loopback URL.
            RuntimePaths.SelectedAssetUrl = null;
            Directory.Delete(UnityEngine.Application.temporaryCachePath, true);
        }
    }

    /// <summary>
    /// Builds a zip archive with one empty entry named by asset.
    /// </summary>
    static byte[] Bundle(string asset)
    {
        using var data = new MemoryStream();
        using (var zip = new ZipArchive(data, ZipArchiveMode.Create)) zip.CreateEntry(asset);
        return data.ToArray();
    }

    static string Entry(string name, string file, byte[] bytes, string asset) =>
        $"{{\"name\":\"{name}\",\"file\":\"{file}\",\"sha256\":\"{Sha256(bytes)}\",\"size\":{bytes.Length},\"assets\":[\"{asset}\"]}}";

    /// <summary>
    /// Lower-case hex, the same form the index entries carry.
    /// </summary>
    static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
