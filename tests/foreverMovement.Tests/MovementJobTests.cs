/*
 * Tests kinematic character movement on a procedural planet, client prediction with
 * reconciliation, the fixed-size movement state codec, the settings codec, and hosted socket
 * placement. Ground following is checked by walking downhill for 100 ticks, with the position
 * required to stay on the surface radius every tick. Lowering the slope limit below the measured
 * rise must then stop uphill input from moving the character at all. Prediction is compared with a
 * second solver run from the server's state, so replaying the inputs must reproduce a fresh run
 * exactly. The socket tests pin where a child module lands on a host, and the side-slab tests map
 * ground samples to a terrain class.
 */
using forever.Movement;
using forever.RuntimeSupport;
using forever.Terrain;

public class MovementJobTests
{
    [Fact]
    public void WalkingForwardFollowsThePlanetSurfaceAndASlopeAboveTheLimitStopsIt()
    {
        ProceduralMovementWorld world = Worlds.Planet;
        Vec3d land = world.Terrain.FindLandDirection(new Vec3d(0.3, 0.8, 0.2).Normalized());
        // The start lies on the surface and is marked grounded from the first tick.
        MovementState start = MovementState.At(world.Terrain.SurfacePoint(land)); start.Grounded = true;
        // Uphill is the tangent toward the higher of two ground samples a metre either way.
        Vec3d east = MovementMath.AnyTangent(land), north = Vec3d.Cross(land, east);
        // Sixteen tangent directions 22.5 degrees apart are tried. The one whose point a metre
        // away has the largest surface radius is taken as uphill.
        Vec3d uphill = Enumerable.Range(0, 16).Select(i => east * Math.Cos(i * Math.PI / 8) + north * Math.Sin(i * Math.PI / 8))
            .OrderByDescending(d => world.SurfaceRadius((start.Position + d).Normalized())).First();
        // Rise is the gain in surface radius over that one metre, so it is also the slope's
        // tangent.
        double rise = world.SurfaceRadius((start.Position + uphill).Normalized()) - world.SurfaceRadius(land);
        // The ground must rise more than a centimetre per metre, or the lowered slope limit below
        // would test nothing.
        Assert.True(rise > 0.01);

        var walker = new KinematicCharacterSolver(MovementSettings.Default, world);
        MovementState state = start;
        for (int tick = 1; tick <= 100; tick++)
        {
            // The input points along -uphill, so this walk goes down the slope.
            walker.Step(ref state, Worlds.Input(tick, 1, -uphill), MovementPrediction.TickSeconds);
            Assert.True(state.Grounded);
            // Position length matches the surface radius under it to six decimal places every
            // tick, so the walker neither floats nor sinks.
            Assert.Equal(world.SurfaceRadius(state.Position.Normalized()), state.Position.Length, 6);
        }
        double travelled = (state.Position - start.Position).Length;
        // 100 ticks of walking must cover between 12 and 20 metres.
        Assert.True(travelled > 12 && travelled < 20, "travelled " + travelled);

        // A slope limit below this ground's rise turns every uphill step back to its start.
        var settings = MovementSettings.Default; settings.MaxSlopeDegrees = Math.Atan(rise) * 90 / Math.PI;
        var climber = new KinematicCharacterSolver(settings, world);
        state = start;
        Worlds.Run(climber, ref state, 50, tick => Worlds.Input(tick, 1, uphill));
        // After 50 uphill ticks the character is still within a micrometre of its start, and still
        // grounded.
        Assert.True((state.Position - start.Position).Length < 1e-6, "moved " + (state.Position - start.Position).Length);
        Assert.True(state.Grounded);
    }
}

public class PredictionAndWireTests
{
    /// <summary>
    /// Deterministic input per tick: forward always, a right strafe every seventh tick, a jump at
    /// tick 5, a roll at tick 14, and a slowly turning camera.
    /// </summary>
    static MovementInput Scripted(long tick) => new()
    {
        Tick = tick, Forward = 1, Right = tick % 7 == 0 ? 1 : 0, Jump = tick == 5, Roll = tick == 14,
        CameraForward = MovementMath.CameraForward(0, Math.Sin(tick * 0.01), 0, Math.Cos(tick * 0.01))
    };

    /// <summary>
    /// Every call gives the same grounded point, so client and server start from equal states.
    /// </summary>
    static MovementState Spawn(ProceduralMovementWorld world)
    {
        MovementState state = MovementState.At(world.Terrain.SurfacePoint(world.Terrain.FindLandDirection(new Vec3d(-0.5, 0.6, 0.4).Normalized())));
        state.Grounded = true; return state;
    }

    [Fact]
    public void PredictionReplaysItsInputsAfterAServerStateAndEndsWhereAFreshRunEnds()
    {
        ProceduralMovementWorld world = Worlds.Planet;
        var prediction = new MovementPrediction(new KinematicCharacterSolver(MovementSettings.Default, world), Spawn(world));
        for (long tick = 1; tick <= 30; tick++) prediction.Predict(Scripted(tick));

        // The server never saw the jump, so its state for tick 12 differs from the prediction's.
        var server = new KinematicCharacterSolver(MovementSettings.Default, world);
        MovementState authority = Spawn(world);
        // The server runs the first 12 scripted ticks with the jump removed.
        Worlds.Run(server, ref authority, 12, tick => { MovementInput input = Scripted(tick); input.Jump = false; return input; });
        MovementState fresh = authority;
        // From the server's tick-12 state, 18 more scripted ticks give where the client should end
        // after reconciling.
        Worlds.Run(server, ref fresh, 18, Scripted);

        // Reconcile starts from the authority state and replays the 18 inputs kept after tick 12.
        Assert.True(prediction.Reconcile(authority));
        Assert.False(prediction.HistoryLost);
        // The replayed state must match the fresh run exactly, field by field, not within a
        // tolerance.
        Assert.Equal((fresh.Position, fresh.Velocity, fresh.Posture, fresh.LastTick), (prediction.State.Position, prediction.State.Velocity, prediction.State.Posture, prediction.State.LastTick));
        // The prediction had jumped and the server had not, so the correction measured is nonzero.
        Assert.True(prediction.LastPositionError > 0);
        // Tick 12 is acknowledged, and ticks 13 to 30 remain pending.
        Assert.Equal((12L, 18), (prediction.AcknowledgedTick, prediction.Pending));
        // An acknowledgement that is not newer changes nothing.
        Assert.False(prediction.Reconcile(authority));

        // With 8 ticks of history a state 18 ticks back cannot be replayed: it is taken as is.
        var shortRing = new MovementPrediction(new KinematicCharacterSolver(MovementSettings.Default, world), Spawn(world), capacity: 8);
        for (long tick = 1; tick <= 30; tick++) shortRing.Predict(Scripted(tick));
        Assert.True(shortRing.Reconcile(authority));
        Assert.True(shortRing.HistoryLost);
        // Without history to replay, the authority position is adopted unchanged.
        Assert.Equal(authority.Position, shortRing.State.Position);
        // Predicting tick 14 after tick 30 throws, so predicted ticks cannot go back.
        Assert.Throws<ArgumentException>(() => shortRing.Predict(Scripted(14)));
    }

    [Fact]
    public void StateCodecRoundTripsNinetyOneBytesAndRefusesWhatStepCouldNotTake()
    {
        MovementState state = new()
        {
            Position = new Vec3d(1, 1000.5, -3), Velocity = new Vec3d(0.25, -2, 4), Posture = CharacterPosture.Swim, Grounded = true,
            RollRemaining = 0.3f, RollCooldown = 0.7f, RollDirection = new Vec3d(0, 0, 1), LastTick = 123456789
        };
        byte[] bytes = MovementStateCodec.Encode(state);
        // The encoded state is exactly 91 bytes.
        Assert.Equal(91, bytes.Length);
        MovementState back = MovementStateCodec.Decode(bytes);
        Assert.Equal((state.Position, state.Velocity, state.Posture, state.Grounded, state.RollRemaining, state.RollCooldown, state.RollDirection, state.LastTick),
            (back.Position, back.Velocity, back.Posture, back.Grounded, back.RollRemaining, back.RollCooldown, back.RollDirection, back.LastTick));

        // One byte short of 91 is refused.
        Assert.Throws<FormatException>(() => MovementStateCodec.Decode(bytes[..90]));
        // Writing 9 into the posture byte gives a value the decoder refuses.
        byte[] posture = (byte[])bytes.Clone(); posture[57] = 9;
        Assert.Throws<FormatException>(() => MovementStateCodec.Decode(posture));
        // A NaN written into the encoded doubles is refused, since Step could not take it.
        byte[] nan = (byte[])bytes.Clone(); BitConverter.GetBytes(double.NaN).CopyTo(nan, 9);
        Assert.Throws<FormatException>(() => MovementStateCodec.Decode(nan));
    }

    /// <summary>
    /// Settings in client controller, planet and motor sections; the codec maps these onto
    /// MovementSettings fields with different names.
    /// </summary>
    const string SettingsJson = """
        {"Controller":{"MaxStableMoveSpeed":8,"StableMovementSharpness":12,"MaxAirMoveSpeed":14,"AirAccelerationSpeed":15,"Drag":0.1,"JumpUpSpeed":9,
          "RollSpeed":6.5,"RollDuration":0.5,"RollCooldown":1.2,"RollRecoveryDuration":0.3,"ProneSpeedFactor":0.2,"ProneCapsuleHeight":0.6,
          "SwimSpeed":3,"SwimSharpness":2,"JumpGravityFactor":1.5},
         "Planet":{"GravityStrength":25},"Motor":{"CapsuleRadius":0.4,"CapsuleHeight":1.8,"MaxStepHeight":0.4,"MaxStableSlopeAngle":45}}
        """;

    [Fact]
    public void SettingsCodecTakesAValidDocumentAndRefusesAnOutOfRangeField()
    {
        MovementSettings settings = MovementSettingsCodec.Parse(SettingsJson);
        // For example, MaxStableMoveSpeed becomes MaxGroundSpeed, GravityStrength becomes Gravity,
        // CapsuleRadius becomes BodyRadius, CapsuleHeight becomes StandHeight, and
        // MaxStableSlopeAngle becomes MaxSlopeDegrees.
        Assert.Equal((8d, 25d, 0.4d, 1.8d, 45d), (settings.MaxGroundSpeed, settings.Gravity, settings.BodyRadius, settings.StandHeight, settings.MaxSlopeDegrees));
        Assert.Equal((6.5f, 0.5f, 1.2f, 0.3f, 0.2f, 3f, 2f, 1.5f), (settings.RollSpeed, settings.RollDuration, settings.RollCooldown, settings.RollRecoveryDuration,
            settings.ProneSpeedFactor, settings.SwimSpeed, settings.SwimSharpness, settings.JumpGravityFactor));

        // A slope limit of 95 is out of range, and so is a roll speed of 500 on the next line.
        Assert.Throws<FormatException>(() => MovementSettingsCodec.Parse(SettingsJson.Replace("\"MaxStableSlopeAngle\":45", "\"MaxStableSlopeAngle\":95")));
        Assert.Throws<FormatException>(() => MovementSettingsCodec.Parse(SettingsJson.Replace("\"RollSpeed\":6.5", "\"RollSpeed\":500")));
        // Removing a required field fails the whole parse; it is not defaulted.
        Assert.Throws<FormatException>(() => MovementSettingsCodec.Parse(SettingsJson.Replace("\"SwimSpeed\":3,", "")));
        // A capsule height of 0.5 is refused too.
        Assert.Throws<FormatException>(() => MovementSettingsCodec.Parse(SettingsJson.Replace("\"CapsuleHeight\":1.8", "\"CapsuleHeight\":0.5")));
    }

    [Fact]
    public void HostedSocketsSnapChildModulesToTheirHostAndSideSlabsReadTheTerrainUnderThem()
    {
        // The host is a 4 by 1 by 4 foundation at y 1000, with +Y up and no yaw.
        Vec3d origin = new(0, 1000, 0), up = new(0, 1, 0), foundation = new(4, 1, 4);
        Assert.True(HostedSocketPlacement.TryFindSocket(origin, up, 0, foundation, new Vec3d(2, 0.2, 2), origin, out Vec3d floor, out double floorYaw, out HostedSocketKind kind));
        // A 2 by 0.2 by 2 slab aimed at the host's centre snaps to its top centre at y 1001, one
        // host height above the origin, with yaw 0.
        Assert.Equal((HostedSocketKind.TopCenter, new Vec3d(0, 1001, 0), 0d), (kind, floor, floorYaw));
        // A wall aimed near the +Z edge stands on that edge, flush with the host's side.
        Assert.True(HostedSocketPlacement.TryFindSocket(origin, up, 0, foundation, new Vec3d(4, 3, 0.2), origin + new Vec3d(0.3, 0, 1.8), out Vec3d wall, out double wallYaw, out kind));
        Assert.Equal(HostedSocketKind.TopEdge, kind);
        // z 1.9 is the host's half-depth of 2 less half the wall's 0.2 thickness, which keeps the
        // wall flush with the side.
        Assert.True((wall - new Vec3d(0, 1001, 1.9)).Length < 1e-9 && wallYaw == 0);
        // Aimed near the +X edge the wall turns a quarter.
        Assert.True(HostedSocketPlacement.TryFindSocket(origin, up, 0, foundation, new Vec3d(4, 3, 0.2), origin + new Vec3d(1.8, 0, 0.3), out wall, out wallYaw, out kind));
        // The same inset on x gives 2 - 0.1 = 1.9, with the wall turned to yaw 90.
        Assert.True((wall - new Vec3d(1.9, 1001, 0)).Length < 1e-9 && wallYaw == 90);

        // Each list holds terrain samples under a side slab, read against a tolerance of 0.2;
        // where the samples fall picks the class.
        Assert.Equal(SideSlabTerrain.TerrainAboveTop, HostedSocketPlacement.ClassifySideSlabTerrain([0.1, 0.1, 0.15, -0.8], 0.2));
        Assert.Equal(SideSlabTerrain.SupportGap, HostedSocketPlacement.ClassifySideSlabTerrain([0.1, 0.1, -0.65], 0.2));
        Assert.Equal(SideSlabTerrain.NoContact, HostedSocketPlacement.ClassifySideSlabTerrain([0.1, 0, 0, 0], 0.2));
        Assert.Equal(SideSlabTerrain.Supported, HostedSocketPlacement.ClassifySideSlabTerrain([0.1, 0.1, 0, 0], 0.2));
        // A NaN sample gives NoGround.
        Assert.Equal(SideSlabTerrain.NoGround, HostedSocketPlacement.ClassifySideSlabTerrain([0.1, double.NaN], 0.2));
    }
}
