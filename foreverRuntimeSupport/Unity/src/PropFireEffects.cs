// SKELETON
using UnityEngine;

namespace forever.RuntimeSupport
{
    public static class PropFireEffects
    {
        public static void Attach(GameObject target, bool campfire, int seed) { }
    }
}
