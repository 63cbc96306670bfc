using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// One stay in the world, from entering Loading until a menu state: Begin notes which root objects
/// the menus own; Teardown destroys every root the world added since, clears each part's session
/// state and, a frame later (once the destroyed objects are gone), unloads the asset bundles.
/// </summary>
public static class ClientWorldSession
{
    private static readonly HashSet<GameObject> menuRoots = new HashSet<GameObject>();
    private static bool unloadPending;

    public static bool Active { get; private set; }
    public static int TeardownCount { get; private set; }
    public static int LastTeardownFrame { get; private set; } = -1;
    public static int LastDestroyedRoots { get; private set; }
    public static bool AssetsUnloaded { get; private set; }

    public static void Begin()
    {
        menuRoots.Clear();
        foreach (var root in LoadedRoots()) menuRoots.Add(root);
        AssetsUnloaded = false;
        Active = true;
    }

    public static void Teardown()
    {
        if (!Active) return;
        Active = false;
        int destroyed = 0;
        foreach (var root in LoadedRoots().Where(root => !menuRoots.Contains(root)).ToArray())
        {
            Object.Destroy(root);
            destroyed++;
        }
        menuRoots.Clear();
        NetEntityUpdateHandler.ResetSession();
        UnityQueuedObjectSpawner.ResetSession();
        GoapClientView.ResetSession();
        MapManager.ResetSession();
        ClientExploration.ResetSession();
        CraftingPanel.ResetSession();
        DesignerBuildPanel.ResetSession();
        EquipmentFittingPanel.ResetSession();
        EquipmentPanel.ResetSession();
        PlayerCraftPanel.ResetSession();
        ItemVisualRuntime.ResetSession();
        SimpleChatHandler.ResetSession();
        ClientStateSync.Reset();
        LastDestroyedRoots = destroyed;
        LastTeardownFrame = Time.frameCount;
        TeardownCount++;
        unloadPending = true;
    }

    /// <summary>Each frame: the bundles are unloaded on the first frame after a teardown.</summary>
    public static void Update()
    {
        if (!unloadPending || Time.frameCount <= LastTeardownFrame) return;
        unloadPending = false;
        AssetCache.UnloadAllBundles(true);
        AssetsUnloaded = true;
    }

    /// <summary>The parts that still hold world state after a teardown, comma-separated; empty when none.</summary>
    public static string Leftovers()
    {
        var left = new List<string>();
        if (!MapManager.IsSessionClear) left.Add("map");
        if (!NetEntityUpdateHandler.IsSessionClear) left.Add("entities");
        if (!UnityQueuedObjectSpawner.IsSessionClear) left.Add("spawner");
        if (Object.FindObjectOfType<InputClient>() != null) left.Add("character");
        if (Object.FindObjectsOfType<NpcTarget>().Length > 0) left.Add("npcs");
        if (Object.FindObjectsOfType<WorldEntityComponent>().Length > 0) left.Add("world_entities");
        return string.Join(",", left);
    }

    private static IEnumerable<GameObject> LoadedRoots()
    {
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            if (scene.isLoaded)
                foreach (var root in scene.GetRootGameObjects()) yield return root;
        }
    }
}
