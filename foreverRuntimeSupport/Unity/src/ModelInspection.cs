// SKELETON
using UnityEngine;

namespace forever.RuntimeSupport
{
    public sealed class ModelInspection
    {
        public Vector3 boundsSize, rootScale;
        public int renderers, meshes, skins, bones, vertices, animators, humanoidAnimators, genericAnimators, invalidAvatars;
        public sealed class Clip { public string name; public float length; public bool hasCurves; public string pose; }
        public Clip[] clips = new Clip[0];
        public static ModelInspection Capture(GameObject model) => new ModelInspection();
    }
}
