using forever.Movement;
using forever.RuntimeSupport;
using forever.Terrain;

/// <summary>Jump, crouch and prone, roll and swim through the solver on a smooth sphere of radius 1000.</summary>
public class MotionRuleTests
{
    static readonly KinematicCharacterSolver Dry = new(MovementSettings.Default, new Worlds.Sphere(1000));
    const double Dt = MovementPrediction.TickSeconds;

    static MovementState Standing(CharacterPosture posture = CharacterPosture.Standing)
    {
        MovementState state = MovementState.At(Worlds.Start); state.Grounded = true; state.Posture = posture; return state;
    }

    static MovementState After(MovementState state, MovementInput input, KinematicCharacterSolver? solver = null)
    {
        input.Tick = state.LastTick + 1; (solver ?? Dry).Step(ref state, in input, Dt); return state;
    }

    [Fact]
    public void JumpLeavesTheGroundFromStandingAndLandsAgainButOnlyRaisesAProneBody()
    {
        MovementState state = After(Standing(), new MovementInput { Jump = true, CameraForward = Worlds.North });
        Assert.False(state.Grounded);
        // Jump speed less one tick of gravity: 10 - 30 * 0.02.
        Assert.Equal(9.4, state.Velocity.Y, 9);
        Worlds.Run(Dry, ref state, 50, tick => Worlds.Input(tick));
        Assert.True(state.Grounded);
        Assert.Equal(1000, state.Position.Length, 9);

        // A crouched body stands up and jumps; a prone one only gets up to crouching.
        state = After(Standing(CharacterPosture.Crouched), new MovementInput { Jump = true });
        Assert.Equal((CharacterPosture.Standing, false), (state.Posture, state.Grounded));
        state = After(Standing(CharacterPosture.Prone), new MovementInput { Jump = true });
        Assert.Equal((CharacterPosture.Crouched, true), (state.Posture, state.Grounded));
    }

    [Fact]
    public void CrouchAndProneChangeThePostureAndSlowTheWalk()
    {
        MovementSettings settings = Dry.Settings;
        double walk = After(Standing(), Worlds.Input(0, 1)).Velocity.Length;
        MovementInput crouch = Worlds.Input(0, 1); crouch.CrouchPressed = true;
        MovementState state = After(Standing(), crouch);
        Assert.Equal(CharacterPosture.Crouched, state.Posture);
        Assert.Equal(walk * settings.CrouchSpeedFactor, state.Velocity.Length, 6);
        // A release stands up, also when it comes with the press.
        crouch.CrouchReleased = true;
        Assert.Equal(CharacterPosture.Standing, After(state, crouch).Posture);
        Assert.Equal(CharacterPosture.Standing, After(Standing(), crouch).Posture);

        MovementInput prone = Worlds.Input(0, 1); prone.Prone = true; prone.CrouchPressed = true;
        state = After(Standing(), prone);
        Assert.Equal(CharacterPosture.Prone, state.Posture);
        Assert.Equal(walk * settings.ProneSpeedFactor, state.Velocity.Length, 6);
        Assert.Equal(CharacterPosture.Standing, After(state, prone).Posture);
        // Lying down and crouching need ground.
        MovementState airborne = Standing(); airborne.Grounded = false; airborne.Position = Worlds.Start * 1.01;
        Assert.Equal(CharacterPosture.Standing, After(airborne, prone).Posture);
    }

    [Fact]
    public void ARollNeedsADirectionKeepsItThenCoolsDown()
    {
        MovementSettings settings = Dry.Settings;
        MovementInput roll = Worlds.Input(0); roll.Roll = true;
        MovementState still = After(Standing(), roll);
        Assert.Equal((0f, 0d), (still.RollRemaining, still.Velocity.Length));

        roll.Forward = 1;
        MovementState state = After(Standing(), roll);
        Assert.Equal((settings.RollDuration, settings.RollCooldown), (state.RollRemaining, state.RollCooldown));
        Assert.Equal(new Vec3d(0, 0, 1), state.RollDirection);
        // While it propels the roll keeps its direction against a sideways input.
        Worlds.Run(Dry, ref state, 5, tick => new MovementInput { Tick = tick, Right = 1, CameraForward = Worlds.North });
        Assert.True(state.Velocity.Z > 0 && Math.Abs(state.Velocity.X) < 1e-9);
        // Jump waits for the roll to end.
        Assert.True(After(state, new MovementInput { Jump = true }).Grounded);
        // After the propelling part the input steers again; a new roll waits for the cooldown.
        Worlds.Run(Dry, ref state, (int)Math.Ceiling((settings.RollDuration - settings.RollRecoveryDuration) / Dt), tick => new MovementInput { Tick = tick, Right = 1, CameraForward = Worlds.North });
        Worlds.Run(Dry, ref state, 2, tick => new MovementInput { Tick = tick, Right = 1, CameraForward = Worlds.North });
        Assert.True(state.Velocity.X != 0);
        Worlds.Run(Dry, ref state, (int)(settings.RollRecoveryDuration / Dt) + 2, tick => Worlds.Input(tick));
        Assert.Equal(0f, state.RollRemaining);
        Assert.Equal(0f, After(state, roll).RollRemaining);
    }

    [Fact]
    public void DeepWaterMakesTheBodySwimAndFloatHalfUnderAndShallowWaterDoesNot()
    {
        var sea = new KinematicCharacterSolver(MovementSettings.Default, new Worlds.Sphere(1000, water: 1010));
        MovementState state = After(Standing(CharacterPosture.Crouched), Worlds.Input(0), sea);
        Assert.Equal((CharacterPosture.Swim, false), (state.Posture, state.Grounded));
        double highest = 0;
        // Holding Jump swims up; the body stops at the surface less half the stand height.
        for (int i = 0; i < 400; i++) { state = After(state, new MovementInput { Jump = true, CameraForward = Worlds.North }, sea); highest = Math.Max(highest, state.Position.Length); }
        Assert.Equal(1009, state.Position.Length, 2);
        Assert.True(highest <= 1009 + 1e-9);
        Assert.Equal(CharacterPosture.Swim, state.Posture);
        // Swimming forward moves along the camera; NaN axes and camera count as no input.
        Assert.True(After(state, Worlds.Input(0, 1), sea).Velocity.Z > 0);
        MovementState nan = After(state, new MovementInput { Forward = float.NaN, Right = float.NaN, CameraForward = new Vec3d(double.NaN, 0, 0) }, sea);
        Assert.True(double.IsFinite(nan.Position.Length) && double.IsFinite(nan.Velocity.Length));

        var shallow = new KinematicCharacterSolver(MovementSettings.Default, new Worlds.Sphere(1000, water: 1001));
        state = After(Standing(), Worlds.Input(0, 1), shallow);
        Assert.Equal((CharacterPosture.Standing, true), (state.Posture, state.Grounded));
    }
}
