// SKELETON
using UnityEngine;

namespace forever.KinematicCharacterController.Planet
{
    public class PlanetManager : MonoBehaviour
    {
        public Teleporter OnPlanetTeleportingZone;
        public Teleporter OnPlaygroundTeleportingZone;
        public global::KinematicCharacterController.PhysicsMover PhysicsMover;
    }

    public class Teleporter : MonoBehaviour { }
}
