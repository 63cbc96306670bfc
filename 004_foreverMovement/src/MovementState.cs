/*
 * Complete per-character simulation state copied by value between prediction, replay and encoding;
 * At creates a standing character at rest at a position, with tick 0.
 */
namespace forever.Movement;

using forever.RuntimeSupport;
using forever.Terrain;

public struct MovementState
{
    public Vec3d Position;
    public Vec3d Velocity;
    public CharacterPosture Posture;
    public bool Grounded;
    public float RollRemaining;
    public float RollCooldown;
    public Vec3d RollDirection;
    public long LastTick;
    public static MovementState At(Vec3d position) => new() { Position = position, Posture = CharacterPosture.Standing };
    public bool Swimming => Posture == CharacterPosture.Swim;
}
