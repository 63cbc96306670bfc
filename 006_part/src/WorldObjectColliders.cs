/*
 * Gives a game object a solid collider. An existing non-trigger collider anywhere in its hierarchy
 * is returned unchanged; otherwise a box fitted around all its meshes and skinned meshes is added
 * to the root. Mesh bounds are moved into the root's local space corner by corner, so the box
 * follows the root's own axes.
 */
using UnityEngine;

public static class WorldObjectColliders
{
    private const float MinSize = 0.2f;

    /// <summary>
    /// Returns a collider that fully covers the object's meshes, adding a fitted
    /// BoxCollider when none exists.
    /// </summary>
    public static Collider Ensure(GameObject root)
    {
        // The first non-trigger collider found is returned and nothing is added.
        foreach (var collider in root.GetComponentsInChildren<Collider>())
            if (!collider.isTrigger)
                return collider;

        // BoxCollider center and size are in the root's local space, so every mesh's corners are
        // converted into it.
        var worldToRoot = root.transform.worldToLocalMatrix;
        bool any = false;
        var bounds = new Bounds();

        foreach (var meshFilter in root.GetComponentsInChildren<MeshFilter>())
            if (meshFilter.sharedMesh != null)
                Encapsulate(ref bounds, ref any, worldToRoot * meshFilter.transform.localToWorldMatrix, meshFilter.sharedMesh.bounds);

        foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>())
            if (renderer.sharedMesh != null)
                Encapsulate(ref bounds, ref any, worldToRoot * renderer.transform.localToWorldMatrix, renderer.sharedMesh.bounds);

        // With no meshes, a unit cube standing on the root origin, spanning y 0 to 1, is used.
        if (!any)
            bounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);

        var box = root.AddComponent<BoxCollider>();
        box.center = bounds.center;
        // Each side is at least 0.2, so flat meshes such as a plane still get some thickness.
        box.size = Vector3.Max(bounds.size, Vector3.one * MinSize);
        return box;
    }

    private static void Encapsulate(ref Bounds bounds, ref bool any, Matrix4x4 toRoot, Bounds local)
    {
        var min = local.min;
        var max = local.max;
        // Bits 0, 1 and 2 of i pick min or max on x, y and z, covering all eight corners; e.g. i =
        // 5 gives (max.x, min.y, max.z).
        for (int i = 0; i < 8; i++)
        {
            var point = toRoot.MultiplyPoint3x4(new Vector3(
                (i & 1) == 0 ? min.x : max.x,
                (i & 2) == 0 ? min.y : max.y,
                (i & 4) == 0 ? min.z : max.z));
            // The first point seeds the bounds, because growing a default Bounds would always
            // include the origin.
            if (!any)
            {
                bounds = new Bounds(point, Vector3.zero);
                any = true;
            }
            else bounds.Encapsulate(point);
        }
    }
}
