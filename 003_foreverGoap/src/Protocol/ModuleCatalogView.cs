/*
 * Plain data views of a building module. They hold its bounds, its solids with center, size and
 * rotation quaternion, and three face lists for terrain, module and host, each entry naming a
 * solid and a face. The visual asset fields sit alongside.
 */
using System.Collections.Generic;

namespace forever.Goap.Protocol;

public sealed class ModuleSolidView
{
    public string Id = "";
    public Vec3 Center, Size;
    /// <summary>
    /// RotationW defaults to 1, so a new solid starts with the identity rotation.
    /// </summary>
    public double RotationX, RotationY, RotationZ, RotationW = 1;
}

public sealed class ModuleFaceView
{
    public string Solid = "", Face = "";
}

public sealed class ModuleView
{
    public string Id = "", Kind = "";
    public Vec3 BoundsMin, BoundsMax;
    public List<ModuleSolidView> Solids = new();
    public List<ModuleFaceView> TerrainFaces = new();
    public List<ModuleFaceView> ModuleFaces = new();
    public List<ModuleFaceView> HostFaces = new();
    public string VisualComposition = "", VisualAsset = "", VisualManifest = "",
        VisualPrefab = "", VisualMesh = "", VisualTexture = "";
    public int VisualVertices;
    public Vec3 VisualCenter, VisualSize;
}
