/*
 * Rebuilds one terrain mesh and its collider when MapManager.ChunkVersion changes, with at most
 * one rebuild per 0.25 seconds of unscaled time.
 */
using UnityEngine;

/// <summary>
/// The world's single terrain surface: one mesh and its MeshCollider,
/// rebuilt through <see cref="MapManager.BuildTerrainMesh"/> whenever the
/// loaded chunk data changes, at most once per rebuild interval.
/// </summary>
public class TerrainChunkStreamer : MonoBehaviour
{
    private Mesh terrainMesh;
    private MeshCollider terrainCollider;
    /// <summary>
    /// Starts at -1 so the first Update rebuilds unless ChunkVersion is exactly -1.
    /// </summary>
    private int builtVersion = -1;
    private float lastBuildTime = float.NegativeInfinity;
    private const float MinRebuildInterval = 0.25f;

    public void Initialize(Mesh mesh, MeshCollider meshCollider)
    {
        terrainMesh = mesh;
        terrainCollider = meshCollider;
    }

    private void Update()
    {
        if (terrainMesh == null) return;

        int version = MapManager.ChunkVersion;
        if (version == builtVersion) return;
        // Unscaled time keeps rebuilds going while paused. Changes arriving inside the window are
        // merged into one later build.
        if (Time.unscaledTime - lastBuildTime < MinRebuildInterval) return;

        lastBuildTime = Time.unscaledTime;
        builtVersion = version;

        long t = FrameTrace.Begin();
        MapManager.BuildTerrainMesh(ref terrainMesh);
        if (terrainCollider != null)
        {
            // Clearing sharedMesh first makes the collider take the rebuilt mesh even when the
            // reference is unchanged. An empty mesh leaves no collider mesh.
            terrainCollider.sharedMesh = null;
            if (terrainMesh.vertexCount > 0)
            {
                terrainCollider.sharedMesh = terrainMesh;
            }
        }
        FrameTrace.End(7, t);
    }
}
