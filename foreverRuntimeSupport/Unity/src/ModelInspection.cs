using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace forever.RuntimeSupport
{
    /// <summary>
    /// What a loaded model is made of, for the designer's info panel: its renderers, meshes, skins
    /// and bones, its animators by avatar kind and the clips of their controllers, the size of
    /// its meshes in the model's own axes and units, and the root's scale.
    /// </summary>
    public sealed class ModelInspection
    {
        public Vector3 boundsSize, rootScale;
        public int renderers, meshes, skins, bones, vertices, animators, humanoidAnimators, genericAnimators, invalidAvatars;

        /// <summary>A controller clip: pose tells humanoid (muscle) from generic (transform) motion.</summary>
        public sealed class Clip { public string name; public float length; public bool hasCurves; public string pose; }
        public Clip[] clips = new Clip[0];

        public static ModelInspection Capture(GameObject model)
        {
            var info = new ModelInspection { boundsSize = MeshBounds(model.transform).size, rootScale = model.transform.localScale };
            var drawn = model.GetComponentsInChildren<Renderer>(true);
            var shapes = drawn.Select(MeshOf).Where(mesh => mesh != null).ToArray();
            var skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var rigs = model.GetComponentsInChildren<Animator>(true);
            info.renderers = drawn.Length;
            info.meshes = shapes.Distinct().Count();
            info.vertices = shapes.Sum(mesh => mesh.vertexCount);
            info.skins = skinned.Length;
            info.bones = skinned.SelectMany(skin => skin.bones).Where(bone => bone != null).Distinct().Count();
            info.animators = rigs.Length;
            // An animator without an avatar animates transforms, so it counts as generic.
            info.invalidAvatars = rigs.Count(rig => rig.avatar != null && !rig.avatar.isValid);
            info.humanoidAnimators = rigs.Count(rig => rig.avatar != null && rig.avatar.isValid && rig.avatar.isHuman);
            info.genericAnimators = info.animators - info.invalidAvatars - info.humanoidAnimators;
            info.clips = rigs.Where(rig => rig.runtimeAnimatorController != null).SelectMany(rig => rig.runtimeAnimatorController.animationClips)
                .Where(clip => clip != null).Distinct()
                .Select(clip => new Clip { name = clip.name, length = clip.length, hasCurves = !clip.empty, pose = clip.humanMotion ? "humanoid" : "generic" }).ToArray();
            return info;
        }

        /// <summary>The box around every renderer's mesh in the root's own space; empty at the origin without meshes.</summary>
        internal static Bounds MeshBounds(Transform root)
        {
            var corners = new List<Vector3>();
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                var mesh = MeshOf(renderer);
                if (mesh == null) continue;
                Matrix4x4 toRoot = root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                Vector3 min = mesh.bounds.min, max = mesh.bounds.max;
                for (int corner = 0; corner < 8; corner++)
                    corners.Add(toRoot.MultiplyPoint3x4(new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z)));
            }
            var bounds = new Bounds(corners.Count > 0 ? corners[0] : Vector3.zero, Vector3.zero);
            foreach (var corner in corners) bounds.Encapsulate(corner);
            return bounds;
        }

        static Mesh MeshOf(Renderer renderer) =>
            renderer is SkinnedMeshRenderer skin ? skin.sharedMesh : renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null;
    }
}
