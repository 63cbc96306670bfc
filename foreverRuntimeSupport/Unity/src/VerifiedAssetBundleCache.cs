// SKELETON
using System;
using System.Collections;
using System.Collections.Concurrent;

namespace forever.RuntimeSupport.Unity
{
    public sealed class VerifiedAssetBundleCache
    {
        public ConcurrentDictionary<string, object> Memory { get; } = new ConcurrentDictionary<string, object>();
        public bool IsReady { get; private set; }
        public bool IsLoading { get; private set; }
        public string LastError { get; private set; }
        public IEnumerator Load(bool clearCache, bool bypassWebCache, Action ready, Action<string> failed, Func<string, bool> filter) { yield break; }
        public bool TryPreviewOutputHash(string path, out string hash) { hash = null; return false; }
        public void Unload(string name, bool unloadAllLoadedObjects) { }
        public void UnloadAll(bool unloadAllLoadedObjects) { }
    }
}
