using UnityEngine;

namespace KinematicCharacterController.Examples
{
    /// <summary>
    /// Pairs a local character with its camera. With ExternalInput the client's InputClient reads
    /// the input and drives both, so the player does nothing on its own; the spawner always sets it.
    /// </summary>
    public class ExamplePlayer : MonoBehaviour
    {
        public ExampleCharacterController Character;
        public ExampleCharacterCamera CharacterCamera;
        public bool ExternalInput;
    }
}
