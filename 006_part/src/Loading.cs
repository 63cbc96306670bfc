using System;
using System.Collections;
using forever.UnityLogger;
using UnityEngine;

/// <summary>
/// The Loading scene's script: after the character is chosen it loads the asset bundles, waits for
/// the server's world parameters and the planet built from them, builds the terrain and the sky in
/// the scene, asks the server to spawn the player and then hands on to Play (OnLoadingCompleted).
/// </summary>
public class Loading : MonoBehaviour
{
    public static event Action OnLoadingCompleted;

    private IEnumerator Start()
    {
        UnityLogger.Info("[Loading] Loading asset bundles");
        yield return AssetCache.LoadAssetBundlesFromWeb();
        if (!AssetCache.IsReady) UnityLogger.Warn("[Loading] Continuing without asset bundles: " + AssetCache.LastError);

        // A procedural planet is published (with its hydrology) only after its parameters arrived.
        while (MapManager.WorldParameters == null
               || MapManager.WorldParameters.Mode == forever.Terrain.TerrainMode.ProceduralPlanet && MapManager.Terrain == null)
        {
            if (!GameClient.IsConnected)
            {
                UnityLogger.Warn("[Loading] Connection lost before the world parameters arrived.");
                UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
                yield break;
            }
            yield return null;
        }

        UnityLogger.Info("[Loading] World parameters " + MapManager.WorldParameters);
        if (MapManager.IsProcedural)
        {
            MapManager.CreateProceduralTerrainInScene();
        }
        else
        {
            MapManager.CreateTerrainMesh(out Mesh terrainMesh);
            MapManager.CreateTerrainComponentsInScene(ref terrainMesh);
        }
        MapManager.CreateSkyInScene();
        GameClient.RequestSpawnPlayer();
        UnityLogger.Info("[Loading] World created; spawn requested");
        OnLoadingCompleted?.Invoke();
    }
}
