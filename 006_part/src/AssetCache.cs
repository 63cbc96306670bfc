using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Networking;

using forever.RuntimeSupport;
using forever.RuntimeSupport.Unity;

#if UNITY_WEBGL && !UNITY_EDITOR
using forever.UnityLogger;
#endif

public static class AssetCache {
  static readonly VerifiedAssetBundleCache Cache = new VerifiedAssetBundleCache();
  public static System.Collections.Concurrent.ConcurrentDictionary<string, object> Memory => Cache.Memory;

  public static bool IsReady => Cache.IsReady;
  public static string LastError => Cache.LastError;
  public static bool TryPreviewOutputHash(string path, out string hash) => Cache.TryPreviewOutputHash(path, out hash);
  public delegate void LoadingComplete();
  public static event LoadingComplete OnLoadingCompleted;
  public static event Action<string> OnLoadingFailed;

  static void Ready() {
    ItemAssetMetadataClient.RequestIfNeeded();
    OnLoadingCompleted?.Invoke();
  }

  public static System.Collections.IEnumerator LoadAssetBundlesFromWeb(bool clearCache = false, bool bypassWebCache = false) {
    while (Cache.IsLoading) yield return null;
    string failure = null;
    yield return Cache.Load(clearCache, bypassWebCache, Ready, message => failure = message, null);
    if (failure != null && ServerProfiles.TryLocalAssetFallback(failure)) {
      forever.UnityLogger.UnityLogger.Warn("[AssetCache] " + failure);
      failure = null;
      yield return Cache.Load(clearCache, bypassWebCache, Ready, message => failure = message, null);
    }
    if (failure != null) {
      forever.UnityLogger.UnityLogger.Error("[AssetCache] " + failure);
      OnLoadingFailed?.Invoke(failure);
    }
  }

  public static void LoadCharacterPreviewAssets(Action<string> complete) {
    var host = new GameObject("CharacterPreviewAssetLoad");
    UnityEngine.Object.DontDestroyOnLoad(host);
    host.AddComponent<PreviewLoadHost>().Begin(complete);
  }

  sealed class PreviewLoadHost : MonoBehaviour {
    public void Begin(Action<string> complete) { StartCoroutine(Run(complete)); }
    System.Collections.IEnumerator Run(Action<string> complete) {
      try { yield return LoadPreview(complete); } finally { UnityEngine.Object.Destroy(gameObject); }
    }
  }

  static System.Collections.IEnumerator LoadPreview(Action<string> complete) {
    while (Cache.IsLoading) yield return null;
    if (Cache.IsReady) { complete(null); yield break; }
    string failure = null;
    yield return Cache.Load(false, false, () => { }, message => failure = message,
      name => CharacterPreviewBundles.Contains(name));
    complete(failure);
  }

  public static void UnloadBundle(string name, bool unloadAllLoadedObjects = false) { Cache.Unload(name, unloadAllLoadedObjects); }

  public static void UnloadAllBundles(bool unloadAllLoadedObjects = false) {
    ItemAssetMetadataClient.ResetSession();
    AssetPreviewResolver.ResetSession();
    Cache.UnloadAll(unloadAllLoadedObjects);
  }
}
