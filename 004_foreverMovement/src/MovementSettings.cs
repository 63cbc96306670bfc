/*
 * Tunable values for the character solver, with built-in defaults; Default returns a fresh copy,
 * so changing it does not affect other users.
 */
namespace forever.Movement;

/// <summary>Deterministic controller knobs.</summary>
public sealed class MovementSettings
{
    public static MovementSettings Default => new();
    public double MaxGroundSpeed = 10, GroundSharpness = 15, MaxAirSpeed = 15, AirAcceleration = 15, AirDrag = .1, JumpSpeed = 10, Gravity = 30;
    /// <summary>
    /// Lengths are in world units; BodyRadius is the horizontal collision radius, and StepHeight is
    /// also the structure-support search distance.
    /// </summary>
    public double StandHeight = 2, BodyRadius = .5, StepHeight = .5, MaxSlopeDegrees = 50, GroundSnapDistance = .3;
    public float RollSpeed = 7, RollDuration = .6f, RollCooldown = 1, RollRecoveryDuration = .45f;
    public float ProneSpeedFactor = .15f, CrouchSpeedFactor = .35f, SwimSpeed = 2.5f, SwimSharpness = 1.5f, JumpGravityFactor = 1;
}
