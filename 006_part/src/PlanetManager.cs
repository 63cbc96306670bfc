using UnityEngine;

namespace forever.KinematicCharacterController.Planet
{
    /// <summary>
    /// The planet object of a level: its two teleporter zones (planet to playground and back) and
    /// the PhysicsMover that carries characters with the planet's mesh. MapManager fills it in.
    /// </summary>
    public class PlanetManager : MonoBehaviour
    {
        public Teleporter OnPlanetTeleportingZone;
        public Teleporter OnPlaygroundTeleportingZone;
        public global::KinematicCharacterController.PhysicsMover PhysicsMover;
    }

    /// <summary>Marks a scene object as a teleporting zone of a PlanetManager.</summary>
    public class Teleporter : MonoBehaviour { }
}
