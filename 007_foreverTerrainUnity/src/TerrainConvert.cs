using UnityEngine;

namespace forever.Terrain.Unity
{
    /// <summary>
    /// Small extensions for converting between the engine-free terrain math
    /// and Unity's float-based types, plus the shared terrain material.
    /// </summary>
    public static class TerrainConvert
    {
        public static Vector3 ToVector3(this Vec3d v)
        {
            // Narrowing to float loses precision at large world coordinates.
            return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
        }

        public static Vec3d ToVec3d(this Vector3 v)
        {
            // Every float is exactly representable as a double, so widening loses nothing.
            return new Vec3d(v.x, v.y, v.z);
        }

        /// <summary>
        /// Shared terrain surface material, kept under this name for existing
        /// callers; see <see cref="Unity.TerrainMaterials"/>.
        /// </summary>
        public static Material VertexColorMaterial => TerrainMaterials.Surface;
    }
}
