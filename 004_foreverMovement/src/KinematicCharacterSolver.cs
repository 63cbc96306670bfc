/*
 * Advances a character on a spherical planet by one fixed step, with the direction from the planet
 * centre as "up". Step builds a desired velocity for the current mode: free flight while the
 * posture is Jump, swimming, grounded, or airborne. It then applies the slope limit and pushes the
 * body out of obstacles and structure solids. Last it snaps the body to the ground and lets
 * UpdateSwimming enter or leave water. The only state kept between calls is the settings, the
 * world, and two scratch lists that are cleared and refilled on every call.
 */
namespace forever.Movement;

using System;
using System.Collections.Generic;
using forever.RuntimeSupport;
using forever.Terrain;

/// <summary>Deterministic sphere-world character controller.</summary>
public sealed class KinematicCharacterSolver
{
    private readonly MovementSettings settings;
    private readonly IMovementWorld world;
    private readonly IMovementStructures? structures;
    /// <summary>
    /// Tangent of the maximum walkable slope, computed once; Step compares it with rise over
    /// horizontal travel.
    /// </summary>
    private readonly double maxSlopeTangent;
    /// <summary>
    /// Scratch lists reused by every ResolveObstacles and ResolveSolids call.
    /// </summary>
    private readonly List<MovementObstacle> obstacles = new();
    private readonly List<MovementSolid> solids = new();
    public KinematicCharacterSolver(MovementSettings settings, IMovementWorld world)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings)); this.world = world ?? throw new ArgumentNullException(nameof(world));
        // Set only when the world also provides structures; null turns off structure support in
        // Ground and skips ResolveSolids.
        structures = world as IMovementStructures;
        // The range excludes 0 and 90 degrees so the tangent below stays positive and finite.
        if (settings.MaxSlopeDegrees <= 0 || settings.MaxSlopeDegrees >= 90) throw new ArgumentOutOfRangeException(nameof(settings), "max_slope_out_of_range");
        maxSlopeTangent = Math.Tan(settings.MaxSlopeDegrees * Math.PI / 180);
    }
    public MovementSettings Settings => settings;
    /// <summary>
    /// Mutates state in place and stamps LastTick with input.Tick, so replaying the same inputs
    /// from the same state gives the same result.
    /// </summary>
    public void Step(ref MovementState state, in MovementInput input, double deltaTime)
    {
        // The negated comparison also rejects NaN, as well as zero, negative and infinite steps.
        if (!(deltaTime > 0) || double.IsInfinity(deltaTime)) throw new ArgumentOutOfRangeException(nameof(deltaTime));
        // Position must be at least one unit from the centre so that normalizing it into "up" is
        // well defined.
        if (state.Position.LengthSquared < 1) throw new InvalidOperationException("movement_position_invalid");
        // The float copy of the step feeds the CharacterMotionRules timers and blends; the double
        // value drives the integration.
        float dt = (float)deltaTime; Vec3d up = state.Position.Normalized();
        float forwardInput = Sanitize(input.Forward), rightInput = Sanitize(input.Right);
        // Camera forward is flattened onto the tangent plane; a camera pointing straight up or
        // down, or a non-finite one, gives zero, and AnyTangent then supplies an arbitrary
        // heading.
        Vec3d tangentForward = MovementMath.TangentDirection(IsFinite(input.CameraForward) ? input.CameraForward : Vec3d.Zero, up);
        if (tangentForward.LengthSquared == 0) tangentForward = MovementMath.AnyTangent(up);
        Vec3d tangentRight = Vec3d.Cross(up, tangentForward);
        // The Jump posture is a free-flight mode that returns early, with no gravity, ground,
        // slope, obstacle or water handling; Jump and Crouch raise and lower the body along up.
        if (state.Posture == CharacterPosture.Jump)
        {
            Vec3d flightForward = IsFinite(input.CameraForward) && input.CameraForward.LengthSquared > 1e-12 ? input.CameraForward.Normalized() : tangentForward;
            Vec3d free = flightForward * forwardInput + tangentRight * rightInput + up * ((input.Jump ? 1 : 0) - (input.CrouchPressed ? 1 : 0));
            // Only over-length input is normalized, so partial stick deflection keeps a
            // proportional speed; forward 1 plus right 1 has length √2 and is scaled back to 1.
            if (free.LengthSquared > 1) free = free.Normalized();
            state.Velocity = free * settings.MaxAirSpeed;
            state.Position += state.Velocity * deltaTime;
            state.Grounded = false;
            state.LastTick = input.Tick;
            return;
        }
        Vec3d desiredDirection = tangentForward * forwardInput + tangentRight * rightInput;
        double desiredLength = desiredDirection.Length;
        if (desiredLength > 1) { desiredDirection /= desiredLength; desiredLength = 1; }
        // While swimming the posture is Swim and is only changed by UpdateSwimming, so the ground
        // posture rules are skipped.
        if (!state.Swimming) state.Posture = CharacterMotionRules.NextGroundPosture(state.Posture, input.CrouchPressed, input.CrouchReleased, input.Prone, input.Jump, state.Grounded);
        state.RollCooldown = CharacterMotionRules.Countdown(state.RollCooldown, dt); state.RollRemaining = CharacterMotionRules.Countdown(state.RollRemaining, dt);
        if (input.Roll && CharacterMotionRules.CanStartRoll(state.Posture, state.Grounded, state.RollRemaining, state.RollCooldown, (float)desiredLength))
        {
            // RollDirection is stored as a unit vector in the tangent plane of this step and is
            // flattened again while the roll propels.
            state.RollRemaining = settings.RollDuration; state.RollCooldown = settings.RollCooldown; state.RollDirection = desiredDirection / desiredLength;
        }
        double verticalInput = 0;
        // In water the camera's full 3D direction counts; its tangent part becomes the horizontal
        // target and its radial part the vertical request.
        if (state.Swimming)
        {
            Vec3d swimForward = IsFinite(input.CameraForward) && input.CameraForward.LengthSquared > 1e-12 ? input.CameraForward.Normalized() : tangentForward;
            Vec3d swim = swimForward * forwardInput + tangentRight * rightInput + up * ((input.Jump ? 1 : 0) - (input.CrouchPressed ? 1 : 0));
            if (swim.LengthSquared > 1) swim = swim.Normalized();
            desiredDirection = MovementMath.Tangent(swim, up);
            verticalInput = Vec3d.Dot(swim, up);
        }
        // Velocity is split into radial and tangential parts so each mode can treat the vertical
        // part on its own.
        Vec3d radialVelocity = up * Vec3d.Dot(state.Velocity, up);
        Vec3d tangentialVelocity = state.Velocity - radialVelocity;
        if (state.Swimming)
        {
            Vec3d targetTangential = desiredDirection * settings.SwimSpeed;
            tangentialVelocity += (targetTangential - tangentialVelocity) * CharacterMotionRules.Blend(settings.SwimSharpness, dt);
        }
        else if (state.Grounded)
        {
            Vec3d target = CharacterMotionRules.RollPropelling(state.RollRemaining, settings.RollRecoveryDuration)
                ? MovementMath.TangentDirection(state.RollDirection, up) * settings.RollSpeed
                : desiredDirection * (settings.MaxGroundSpeed * (state.Posture == CharacterPosture.Crouched ? settings.CrouchSpeedFactor : state.Posture == CharacterPosture.Prone ? settings.ProneSpeedFactor : 1f));
            // Exponential approach toward the target: with sharpness 15 and a 0.02 s tick, 1 -
            // e^-0.3 ≈ 0.26 of the remaining gap closes each step, independent of frame length.
            tangentialVelocity += (target - tangentialVelocity) * (1 - Math.Exp(-settings.GroundSharpness * deltaTime));
            // Grounded bodies carry no radial speed unless a jump is allowed, and a jump is
            // refused while a roll is still running.
            radialVelocity = Vec3d.Zero;
            if (input.Jump && CharacterMotionRules.JumpAllowed(state.Posture) && state.RollRemaining <= 0f) { radialVelocity = up * settings.JumpSpeed; state.Grounded = false; }
        }
        else
        {
            // Air control adds acceleration, clamps to MaxAirSpeed, then applies drag; with drag
            // 0.1 and 0.02 s the speed is divided by 1.002.
            tangentialVelocity += desiredDirection * (settings.AirAcceleration * deltaTime);
            double actual = tangentialVelocity.Length;
            if (actual > settings.MaxAirSpeed) tangentialVelocity *= settings.MaxAirSpeed / actual;
            tangentialVelocity *= 1 / (1 + settings.AirDrag * deltaTime);
        }
        double vertical = Vec3d.Dot(radialVelocity, up);
        // Gravity only acts when airborne and not swimming; with defaults the vertical speed drops
        // by 30 × 1 × 0.02 = 0.6 per tick.
        if (!state.Grounded && !state.Swimming) vertical -= settings.Gravity * settings.JumpGravityFactor * deltaTime;
        // Vertical control counts as active only when exactly one of Jump and Crouch is held.
        if (state.Swimming) vertical = SwimRadialSpeed(in state, up, vertical, dt, verticalInput, input.Jump != input.CrouchPressed);
        Vec3d current = state.Position, desired = current + (tangentialVelocity + up * vertical) * deltaTime;
        bool currentOnStructure, desiredOnStructure;
        // Ground radius is sampled at both ends of the move so the rise can be measured.
        double currentGround = Ground(current, out currentOnStructure), desiredGround = Ground(desired, out desiredOnStructure);
        Vec3d travelled = MovementMath.Tangent(desired - current, up); double travelledLength = travelled.Length;
        // Slope check only while grounded and actually moving sideways. With 50° (tangent ≈ 1.19)
        // and 0.2 of travel, a rise above about 0.24 blocks the move, unless a structure is
        // involved and the rise is within StepHeight. A blocked move keeps only the vertical
        // displacement and zeroes tangential velocity.
        if (state.Grounded && travelledLength > 1e-9)
        {
            double dropInMovement = desiredGround - currentGround;
            bool mountingStep = (currentOnStructure || desiredOnStructure) && dropInMovement <= settings.StepHeight;
            if (!mountingStep && dropInMovement > 0.0001 && dropInMovement > maxSlopeTangent * travelledLength) { desired = current + up * (vertical * deltaTime); tangentialVelocity = Vec3d.Zero; desiredGround = currentGround; }
        }
        // Obstacles are resolved after the slope check, so a push-out can land on ground the slope
        // test never saw.
        desired = ResolveObstacles(desired, ref tangentialVelocity);
        // Ground is sampled again at the pushed-out position, because the snap below must use the
        // surface under the final position.
        Vec3d finalUp = desired.Normalized(); bool finalOnStructure; desiredGround = Ground(desired, out finalOnStructure);
        double clearance = desired.Length - desiredGround;
        bool wasGrounded = state.Grounded;
        // The body snaps to the ground when at or below it, or when it was grounded, is not
        // rising, and is within snap distance plus step height (0.8 by default); this keeps it
        // attached when walking downhill.
        if (clearance <= 0 || (wasGrounded && vertical <= 0 && clearance <= settings.GroundSnapDistance + settings.StepHeight)) { desired = finalUp * desiredGround; state.Grounded = true; vertical = 0; }
        else state.Grounded = false;
        // Swimming runs last and may override Grounded, posture, position and vertical speed.
        UpdateSwimming(ref state, ref desired, ref vertical, finalUp, desiredGround);
        state.Position = desired;
        Vec3d newUp = desired.Normalized();
        // Position moved on the sphere, so tangential velocity is projected onto the new tangent
        // plane to stay horizontal.
        state.Velocity = MovementMath.Tangent(tangentialVelocity, newUp) + newUp * vertical;
        state.LastTick = input.Tick;
    }
    /// <summary>
    /// Returns the blended radial speed while in water; a NaN surface means no water here, and the
    /// speed is left unchanged. When there is no vertical control and the body is more than half
    /// its height under the surface, a 0.35 upward drift is added to the target; ClampSwimRise then
    /// bounds the result using the depth.
    /// </summary>
    private double SwimRadialSpeed(in MovementState state, Vec3d up, double radialSpeed, float dt, double verticalInput, bool verticalControl)
    {
        double surface = world.WaterSurfaceRadius(up); if (double.IsNaN(surface)) return radialSpeed;
        float submergence = (float)(surface - state.Position.Length), height = (float)settings.StandHeight;
        float direction = (float)verticalInput * settings.SwimSpeed + (!verticalControl && submergence > 0.5f * height ? 0.35f : 0);
        return CharacterMotionRules.ClampSwimRise((float)radialSpeed + (direction - (float)radialSpeed) * CharacterMotionRules.Blend(settings.SwimSharpness, dt), submergence, height, dt);
    }
    /// <summary>
    /// Decides from depth and shore depth (water surface minus ground) whether the body swims, and
    /// on entry cancels any roll. While swimming the body is kept at least half its stand height
    /// below the surface when rising, and never below the ground. Leaving water restores the
    /// Standing posture.
    /// </summary>
    private void UpdateSwimming(ref MovementState state, ref Vec3d next, ref double radialSpeed, Vec3d up, double ground)
    {
        double surface = world.WaterSurfaceRadius(up); bool shouldSwim = false;
        if (!double.IsNaN(surface))
        {
            float submergence = (float)(surface - next.Length);
            float shore = (float)(surface - ground);
            shouldSwim = CharacterMotionRules.ShouldSwim(state.Swimming, submergence, (float)settings.StandHeight, shore);
        }
        if (shouldSwim)
        {
            if (!state.Swimming) state.RollRemaining = 0;
            state.Posture = CharacterPosture.Swim; state.Grounded = false;
            double topLimit = surface - 0.5 * settings.StandHeight;
            if (next.Length > topLimit && radialSpeed > 0) { next = up * topLimit; radialSpeed = 0; }
            if (next.Length < ground) { next = up * ground; return; }
        }
        else if (state.Swimming) state.Posture = CharacterPosture.Standing;
    }
    /// <summary>
    /// Pushes the body out of each round obstacle along the tangent plane, in the order the world
    /// returns them, then removes the velocity component that points into that obstacle. Up is
    /// taken once from the incoming position.
    /// </summary>
    private Vec3d ResolveObstacles(Vec3d position, ref Vec3d tangential)
    {
        obstacles.Clear(); world.Obstacles(position, settings.BodyRadius, obstacles);
        Vec3d up = position.Normalized();
        for (int passIndex = 0; passIndex < obstacles.Count; passIndex++)
        {
            MovementObstacle obstacle = obstacles[passIndex];
            Vec3d delta = MovementMath.Tangent(position - obstacle.Position, up), normal = delta; double distance = normal.Length;
            double required = obstacle.Radius + settings.BodyRadius; if (distance >= required) continue;
            // A body exactly on the obstacle centre has no direction, so an arbitrary tangent is
            // used.
            normal = distance < 1e-9 ? MovementMath.AnyTangent(up) : normal / distance;
            position += normal * (required - distance);
            double inward = Vec3d.Dot(tangential, normal); if (inward < 0) tangential -= normal * inward;
        }
        if (structures is not null) position = ResolveSolids(position, ref tangential);
        return position;
    }
    /// <summary>
    /// Returns the support radius under a position: a structure top when TrySupport finds one
    /// within StepHeight that sits above the planet surface, otherwise the terrain radius.
    /// </summary>
    private double Ground(Vec3d position, out bool onStructure)
    {
        double planet = world.SurfaceRadius(position.Normalized()), structure = 0;
        onStructure = structures is not null && structures.TrySupport(position, settings.StepHeight, out structure) && structure > planet;
        return onStructure ? structure : planet;
    }
    /// <summary>
    /// Resolves collisions against oriented boxes in the box's local X/Z plane; the query radius
    /// adds StandHeight to BodyRadius to reach boxes overhead.
    /// </summary>
    private Vec3d ResolveSolids(Vec3d position, ref Vec3d tangential)
    {
        solids.Clear(); structures!.Solids(position, settings.BodyRadius + settings.StandHeight, solids);
        for (int i = 0; i < solids.Count; i++)
        {
            MovementSolid solid = solids[i];
            Vec3d up = position.Normalized();
            Vec3d local = position - solid.Center; double y = Vec3d.Dot(local, solid.AxisY);
            // Boxes whose top is less than StepHeight above the feet, or whose bottom is at or
            // above the head, do not block sideways movement.
            if (y + settings.StepHeight >= solid.HalfExtents.Y || y + settings.StandHeight <= -solid.HalfExtents.Y) continue;
            double lx = Vec3d.Dot(local, solid.AxisX), lz = Vec3d.Dot(local, solid.AxisZ);
            // Offset from the nearest point of the box's X/Z rectangle; both offsets are zero when
            // the centre is inside it.
            double nearestX = lx - Math.Max(-solid.HalfExtents.X, Math.Min(solid.HalfExtents.X, lx));
            double nearestZ = lz - Math.Max(-solid.HalfExtents.Z, Math.Min(solid.HalfExtents.Z, lz));
            double distance = Math.Sqrt(nearestX * nearestX + nearestZ * nearestZ);
            if (distance >= settings.BodyRadius) continue;
            double normalX, normalZ, overlap;
            if (distance > 1e-9) { normalX = nearestX / distance; normalZ = nearestZ / distance; overlap = settings.BodyRadius - distance; }
            else if (solid.HalfExtents.X - Math.Abs(lx) <= solid.HalfExtents.Z - Math.Abs(lz)) { normalX = lx < 0 ? -1 : 1; normalZ = 0; overlap = solid.HalfExtents.X - Math.Abs(lx) + settings.BodyRadius; }
            else { normalX = 0; normalZ = lz < 0 ? -1 : 1; overlap = solid.HalfExtents.Z - Math.Abs(lz) + settings.BodyRadius; }
            // A push direction parallel to up has no horizontal part and is skipped.
            Vec3d normal = MovementMath.TangentDirection(solid.AxisX * normalX + solid.AxisZ * normalZ, up); if (normal.LengthSquared == 0) continue;
            position += normal * overlap; double inward = Vec3d.Dot(tangential, normal); if (inward < 0) tangential -= normal * inward;
        }
        return position;
    }
    /// <summary>
    /// NaN axes become 0 and all others are clamped to [-1, 1].
    /// </summary>
    private static float Sanitize(float axis) => float.IsNaN(axis) ? 0f : Math.Max(-1, Math.Min(1, axis));
    private static bool IsFinite(Vec3d v) => !double.IsNaN(v.X) && !double.IsNaN(v.Y) && !double.IsNaN(v.Z) && !double.IsInfinity(v.X) && !double.IsInfinity(v.Y) && !double.IsInfinity(v.Z);
}
