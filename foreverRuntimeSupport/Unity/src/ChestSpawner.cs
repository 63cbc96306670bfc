// SKELETON
using forever.Networking.Types;
using UnityEngine;

namespace forever.RuntimeSupport
{
    public static class ChestSpawner
    {
        public static void SpawnChest(GameObject prefab, SpawnObjectData data, out GameObject chest) { chest = null; }
    }
}
