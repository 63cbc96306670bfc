using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace forever.RuntimeSupport.Unity
{
    /// <summary>
    /// The release's asset bundles, fetched from the selected asset URL (RuntimePaths.AssetBaseUri)
    /// and loaded only when each one's SHA-256 matches the release index. The index is
    /// <c>&lt;asset URL&gt;index.json</c>:
    /// <code>
    /// { "bundles": [ { "name": "characters", "file": "characters.bundle", "sha256": "&lt;64 lower-case hex digits&gt;",
    ///     "size": 123456, "assets": [ "assets/thirdparty/curatedb6/generated/body.prefab", ... ],
    ///     "previews": { "assets/previews/body.png": "&lt;SHA-256 of that rendered preview image&gt;" } } ] }
    /// </code>
    /// "file" is relative to the asset URL, "size" and "sha256" are of that file, "assets" are the
    /// lower-case asset paths the bundle holds (the keys of Memory) and the optional "previews" give
    /// the output digest of each preview image in the bundle by its lower-case path. Verified
    /// bundles are kept in the cache directory under their digest, so a file already there is not
    /// downloaded again.
    /// Loading runs as a coroutine: downloads, file reads and hashing run on worker tasks while
    /// the coroutine waits a frame at a time; only the bundle and asset loads run on the main thread.
    /// </summary>
    public sealed class VerifiedAssetBundleCache
    {
        /// <summary>The message prefix on which ServerProfiles.TryLocalAssetFallback switches to the local gateway.</summary>
        const string IndexDownloadFailed = "Asset release index download failed: ";
        static readonly HttpClient Http = new HttpClient();

        sealed class ReleaseIndex
        {
            public List<IndexedBundle> Bundles { get; set; } = new List<IndexedBundle>();
        }

        sealed class IndexedBundle
        {
            public string Name { get; set; }
            public string File { get; set; }
            public string Sha256 { get; set; }
            public long Size { get; set; }
            public string[] Assets { get; set; } = Array.Empty<string>();
            public Dictionary<string, string> Previews { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>The loaded bundles by name with their index entry, which names the assets to drop on unload.</summary>
        readonly Dictionary<string, (AssetBundle bundle, IndexedBundle entry)> loaded = new Dictionary<string, (AssetBundle, IndexedBundle)>();

        /// <summary>The loaded assets by lower-case path; a listed asset the bundle lacks is held as null.</summary>
        public ConcurrentDictionary<string, object> Memory { get; } = new ConcurrentDictionary<string, object>();
        /// <summary>Every bundle of the release is loaded (a filtered load does not make the cache ready).</summary>
        public bool IsReady { get; private set; }
        public bool IsLoading { get; private set; }
        public string LastError { get; private set; }

        /// <summary>
        /// Loads the release's bundles that pass the filter (all when it is null) and are not loaded
        /// yet, then calls ready; at the first failure it stops and calls failed with the message.
        /// clearCache empties the cache directory first; bypassWebCache neither reads the cache
        /// nor lets HTTP caches answer.
        /// </summary>
        public IEnumerator Load(bool clearCache, bool bypassWebCache, Action ready, Action<string> failed, Func<string, bool> filter)
        {
            IsLoading = true;
            LastError = null;
            if (filter == null) IsReady = false;
            var run = Run(Path.Combine(Application.temporaryCachePath, "assetbundles"), clearCache, bypassWebCache, filter);
            while (run.MoveNext()) yield return null;
            IsLoading = false;
            if (LastError != null) { failed(LastError); yield break; }
            if (filter == null) IsReady = true;
            ready();
        }

        /// <summary>The steps of Load; a failure is left in LastError.</summary>
        IEnumerator Run(string cache, bool clearCache, bool bypassWebCache, Func<string, bool> filter)
        {
            Uri root;
            try { root = RuntimePaths.AssetBaseUri(); }
            catch (ArgumentException e) { LastError = e.Message; yield break; }
            var index = Task.Run(() => FetchIndex(root, cache, clearCache, bypassWebCache));
            while (!index.IsCompleted) yield return null;
            if (index.IsFaulted) { LastError = index.Exception.GetBaseException().Message; yield break; }
            foreach (var entry in index.Result.Bundles.Where(entry => (filter == null || filter(entry.Name)) && !loaded.ContainsKey(entry.Name)))
            {
                var bytes = Task.Run(() => Fetch(root, cache, entry, bypassWebCache));
                while (!bytes.IsCompleted) yield return null;
                LastError = bytes.IsFaulted ? bytes.Exception.GetBaseException().Message : Mount(entry, bytes.Result);
                if (LastError != null) yield break;
            }
        }

        static async Task<ReleaseIndex> FetchIndex(Uri root, string cache, bool clearCache, bool bypassWebCache)
        {
            if (clearCache && Directory.Exists(cache)) Directory.Delete(cache, true);
            byte[] json;
            try { json = await Get(new Uri(root, "index.json"), bypassWebCache); }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException) { throw new IOException(IndexDownloadFailed + e.Message, e); }
            ReleaseIndex index;
            try { index = JsonConvert.DeserializeObject<ReleaseIndex>(Encoding.UTF8.GetString(json)); }
            catch (JsonException e) { throw new InvalidDataException("Asset release index invalid: " + e.Message, e); }
            if (index?.Bundles == null || index.Bundles.Any(entry => entry?.Name == null || entry.File == null || entry.Sha256 == null || entry.Assets == null || entry.Previews == null))
                throw new InvalidDataException("Asset release index invalid: a bundle without name, file, sha256 or assets.");
            return index;
        }

        /// <summary>The verified bytes of a bundle: the cached file when it still matches, else a download, which is then cached.</summary>
        static async Task<byte[]> Fetch(Uri root, string cache, IndexedBundle entry, bool bypassWebCache)
        {
            string path = Path.Combine(cache, entry.Sha256);
            if (!bypassWebCache && File.Exists(path))
            {
                byte[] cached = await File.ReadAllBytesAsync(path);
                if (Matches(entry, cached)) return cached;
            }
            byte[] bytes;
            try { bytes = await Get(new Uri(root, entry.File), bypassWebCache); }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException) { throw new IOException("Asset bundle download failed: " + entry.Name + ": " + e.Message, e); }
            if (!Matches(entry, bytes))
                throw new InvalidDataException("Asset bundle " + entry.Name + " refused: " + bytes.Length + " bytes with SHA-256 " + Sha256(bytes)
                    + " do not match the release index (" + entry.Size + " bytes, " + entry.Sha256 + ").");
            // Other clients on this machine share the directory: the file appears whole or not at all.
            Directory.CreateDirectory(cache);
            string part = path + "." + Guid.NewGuid().ToString("N") + ".part";
            await File.WriteAllBytesAsync(part, bytes);
            File.Move(part, path, true);
            return bytes;
        }

        static async Task<byte[]> Get(Uri uri, bool bypassWebCache)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (bypassWebCache) request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync();
        }

        static bool Matches(IndexedBundle entry, byte[] bytes) => bytes.Length == entry.Size && Sha256(bytes) == entry.Sha256;

        static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

        /// <summary>Loads a verified bundle and puts the assets the index lists into Memory; the failure message or null.</summary>
        string Mount(IndexedBundle entry, byte[] bytes)
        {
            var bundle = AssetBundle.LoadFromMemory(bytes);
            if (bundle == null) return "Asset bundle " + entry.Name + " could not be loaded.";
            loaded[entry.Name] = (bundle, entry);
            foreach (string path in entry.Assets) Memory[path.ToLowerInvariant()] = bundle.LoadAsset(path);
            return null;
        }

        /// <summary>The digest the release recorded for the preview image at the path, once its bundle is loaded.</summary>
        public bool TryPreviewOutputHash(string path, out string hash)
        {
            foreach (var bundle in loaded.Values)
                if (bundle.entry.Previews.TryGetValue(path, out hash)) return true;
            hash = null;
            return false;
        }

        /// <summary>Unloads a bundle and drops its assets from Memory; a later Load loads it again.</summary>
        public void Unload(string name, bool unloadAllLoadedObjects)
        {
            if (!loaded.Remove(name, out var bundle)) return;
            bundle.bundle.Unload(unloadAllLoadedObjects);
            foreach (string path in bundle.entry.Assets) Memory.TryRemove(path.ToLowerInvariant(), out _);
            IsReady = false;
        }

        public void UnloadAll(bool unloadAllLoadedObjects)
        {
            foreach (string name in loaded.Keys.ToArray()) Unload(name, unloadAllLoadedObjects);
        }
    }
}
