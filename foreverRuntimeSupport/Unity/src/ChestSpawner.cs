using forever.Networking.Types;
using forever.Terrain.Unity;
using UnityEngine;

namespace forever.RuntimeSupport
{
    /// <summary>
    /// Places the storage chest prefab ("Apfelbox") of a spawned object at the server's pose,
    /// relative to the floating origin, named like every spawned object "&lt;entity id&gt;-&lt;prefab&gt;".
    /// The spawner applies the scale and colliders; the chest gets no WorldEntityComponent.
    /// </summary>
    public static class ChestSpawner
    {
        public static void SpawnChest(GameObject prefab, SpawnObjectData data, out GameObject chest)
        {
            var entity = data.NetEntityData;
            chest = Object.Instantiate(prefab);
            chest.transform.SetPositionAndRotation(FloatingOrigin.ToLocal(new Vector3(entity.positionX, entity.positionY, entity.positionZ)),
                new Quaternion(entity.rotationX, entity.rotationY, entity.rotationZ, entity.rotationW));
            chest.name = data.WorldEntityId + "-" + prefab.name;
        }
    }
}
