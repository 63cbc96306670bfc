#nullable enable
using System;
using System.Collections.Concurrent;
using System.Globalization;
using forever.LiveState;
using forever.Movement;
using forever.RuntimeSupport;
using forever.Networking;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.UnityLogger;
using Newtonsoft.Json.Linq;
using KinematicCharacterController;
using KinematicCharacterController.Examples;
using UnityEngine;
using SystemEnvironment = System.Environment;


public class InputClient : MonoBehaviour
{
    const string MouseXInput = "Mouse X";
    const string MouseYInput = "Mouse Y";
    const string MouseScrollInput = "Mouse ScrollWheel";
    const string HorizontalInput = "Horizontal";
    const string VerticalInput = "Vertical";

    public ExampleCharacterController Character;
    public ExampleCharacterCamera CharacterCamera;
    private static InputClient? movementOwner;
    
    readonly InputPayload[] _wireInputs = new InputPayload[BUFFER_SIZE];
    private MovementPrediction? _prediction;
    private int _structuresVersion = -1;
    private Vector3 _facing = Vector3.zero;
    private bool _reportedMissingSnapshot;
    private bool _awaitingCompleteSnapshot;
    private bool _hasCompleteMovementSnapshot;
    private StructureMovementWorld? _structures;
    const int BUFFER_SIZE = 1024;
    const float HitchLogSeconds = 0.15f;
    const float SnapDistance = 2f;
    const int MaxTicksPerFrame = 5;
    const int MaxLoggedCorrections = 20;
    const float FixedTickSeconds = 0.02f;
    int _tick;
    float _tickTimer;
    public int CurrentTick => _tick;
    public int PredictionPending => _prediction?.Pending ?? 0;
    public double PredictionPositionError => _prediction?.LastPositionError ?? 0;
    public int StatesReceived { get; private set; }
    public int Corrections { get; private set; }
    public int Snaps { get; private set; }
    public int Teleports { get; private set; }
    public Vector3 LastTeleportTarget { get; private set; }
    public int LastServerTick => _lastReconciledTick;
    public Vector3 LastAuthoritativePosition { get; private set; }
    public bool LastAuthoritativeFlying { get; private set; }
    public int MovingFrames { get; private set; }
    public int RenderStallFrames { get; private set; }
    public float MaxRenderStepRatio { get; private set; }
    double _stepRatioSum;
    double _stepRatioSquares;

    /// <summary>
    /// Standard deviation of the per-frame displacement ratio for the whole session. It
    /// captures snapping as well as stalls: an equal-but-erratic movement still varies.
    /// </summary>
    public float RenderStepRatioStdDev
    {
        get
        {
            if (MovingFrames < 2)
            {
                return 0f;
            }

            // Variance is computed as the mean of squares minus the squared mean. Ratios 0 and 2
            // give mean 1, mean square 2 and deviation 1, while ratios 1 and 1 give 0. The clamp
            // absorbs a slightly negative result from floating-point cancellation.
            var mean = _stepRatioSum / MovingFrames;
            var variance = _stepRatioSquares / MovingFrames - mean * mean;
            return Mathf.Sqrt(Mathf.Max(0f, (float)variance));
        }
    }
    public float MaxVerticalResidual { get; private set; }
    double _verticalResidualSquares;
    int _loggedResiduals;
    bool _correctedThisFrame;

    /// <summary>Root-mean-square vertical residual of the per-frame physics displacement.</summary>
    public float VerticalResidualRms =>
        MovingFrames == 0 ? 0f : Mathf.Sqrt((float)(_verticalResidualSquares / MovingFrames));
    private const float TeleportGraceSeconds = 1f;
    bool _previousAutoSimulation;
    bool _previousInterpolation;
    private InputPayload _sampledWireInput;
    private Vector3 _lastRenderedPosition;
    private bool _hasRenderedPosition;
    private bool _legacyInterpolation;
    public static bool Running { get; private set; }
    public static bool AutoForward { get; private set; }
    public static float SpeedFactor { get; private set; } = DefaultSpeedFactor;
    static bool shiftUsed;
    
    public const float MinSpeedFactor = 0.2f;
    public const float DefaultSpeedFactor = 0.45f;
    const float SpeedStepPerWheel = 0.5f;
    const float SpeedPerSecond = 0.6f;

    private bool WasJumpDown;
    private bool WasCrouchDown;
    private bool WasCrouchUp;
    private bool WasRollDown;
    private bool WasProneDown;
    private readonly ConcurrentQueue<StatePayload> _receivedStates = new ConcurrentQueue<StatePayload>();
    private readonly ConcurrentQueue<StatePayload> _receivedTeleports = new ConcurrentQueue<StatePayload>();
    /// <summary>
    /// Starting ten seconds in the past keeps the one-second teleport grace from excluding the
    /// first frames.
    /// </summary>
    private float _lastTeleportTime = -10f;
    private int _lastReconciledTick = -1;
    private readonly MovementInputLatch _inputLatch = new MovementInputLatch();
    private readonly MotionGestureGate _gestures = new MotionGestureGate();

    /// <summary>
    /// Builds the shared predictor from the server-owned movement document. The client has no hard
    /// fallback: without the current simulation host's profile there is no authoritative movement
    /// contract to predict against.
    /// </summary>
    private bool EnsureSharedMovement()
    {
        if (_prediction != null)
        {
            return true;
        }

        // Until the server profile, terrain, hydrology and standing water all exist, no predictor
        // is built and Update returns every frame.
        if (!GameSettings.FromServer || MapManager.Terrain == null ||
            MapManager.Terrain.Hydrology == null || MapManager.Terrain.StandingWater == null)
        {
            return false;
        }

        // The motor position is origin-relative, while the movement state is kept in world
        // coordinates.
        var position = FloatingOrigin.ToWorld(Character.Motor.TransientPosition);
        var state = MovementState.At(position);
        state.LastTick = _tick;
        _facing = Character.Motor.TransientRotation * Vector3.forward;
        ConfigurePrediction(GameSettings.ServerSettingsJson, state);
        return true;
    }

    /// <summary>
    /// Rebuilds the shared predictor from a changed protocol document while preserving the exact
    /// authoritative state and ticks. Stale post-tick predictions are discarded; the next real
    /// input tick recreates them with the new profile.
    /// </summary>
    private void ReconfigurePrediction(string json)
    {
        if (_prediction == null)
        {
            return;
        }

        ConfigurePrediction(json, _prediction.State);
        // Inputs queued under the previous profile are not allowed to commit into a state produced
        // by the new physical contract. The next fixed tick samples freshly from the server JSON.
        _inputLatch.Clear();
        // Clearing the ring keeps inputs recorded under the previous profile from being resent.
        Array.Clear(_wireInputs, 0, _wireInputs.Length);
    }

    private void ConfigurePrediction(string json, MovementState state)
    {
        var vegetation = MapManager.GetOrCreateVegetation(MapManager.Terrain);
        _structures = new StructureMovementWorld(new ProceduralMovementWorld(vegetation));
        // Resetting the version forces the next sync to import the current structure set into the
        // new world.
        _structuresVersion = -1;
        SyncPredictionStructures();
        _prediction = new MovementPrediction(
            new KinematicCharacterSolver(
                MovementSettingsCodec.Parse(json),
                _structures),
            state,
            BUFFER_SIZE);
    }

    /// <summary>
    /// Alters the imported collider footprint only when the accepted structure set has changed.
    /// Rebuilding the predictor instead would discard recent input-owned samples until the next
    /// authoritative acknowledgement.
    /// </summary>
    private void SyncPredictionStructures()
    {
        // The structure set is replaced only when the shared version changes, so an unchanged set
        // costs nothing per tick.
        if (_structures == null || _structuresVersion == GoapClientView.StructureSolidsVersion)
        {
            return;
        }

        _structuresVersion = GoapClientView.StructureSolidsVersion;
        _structures.Replace(GoapClientView.StructureSolids);
    }

    /// <summary>Flattens the wire-level button edges into the shared committed intent record.</summary>
    private static MovementInput ToMovementInput(InputPayload input)
    {
        var rotation = input.CameraRotation;
        return new MovementInput
        {
            Tick = input.tick,
            Forward = input.MoveAxisForward,
            Right = input.MoveAxisRight,
            CameraForward = MovementMath.CameraForward(rotation.x, rotation.y, rotation.z, rotation.w),
            Jump = input.JumpDown,
            CrouchPressed = input.CrouchDown,
            CrouchReleased = input.CrouchUp,
            Prone = input.ProneDown,
            Roll = input.RollDown
        };
    }

    /// <summary>
    /// Displays the current authoritative-shaped model state. Facing is client presentation,
    /// but its cadence is deliberately derived from the same tick, not from frame timing.
    /// </summary>
    private void PresentPrediction(bool snap)
    {
        var state = _prediction!.State;
        var up = state.Position.Normalized();
        var surfaceVelocity = MovementMath.Tangent(state.Velocity, up);
        // Below 0.1 units/s of surface speed the previous facing is kept, projected onto the
        // current tangent plane. This stops jitter in near-zero velocity from spinning the body.
        var facing = surfaceVelocity.LengthSquared > 0.01
            ? surfaceVelocity.Normalized()
            : MovementMath.TangentDirection(new Vec3d(_facing.x, _facing.y, _facing.z), up);
        // If the previous facing was parallel to up, its projection is zero and any tangent is
        // used instead.
        if (facing.LengthSquared == 0)
        {
            facing = MovementMath.AnyTangent(up);
        }

        _facing = new Vector3((float)facing.X, (float)facing.Y, (float)facing.Z);
        var rotation = Quaternion.LookRotation(
            _facing,
            new Vector3((float)up.X, (float)up.Y, (float)up.Z));
        Character.PresentMovement(state, rotation, snap);
    }

    /// <summary>
    /// Handles the server's locally-owned test movement preview. It is not a live-state row
    /// and is not replicated; the frame option updates this client before its next prediction ticks.
    /// </summary>
    public static bool MovementPreviewActive { get; private set; }
    public static string? MovementPreviewJson { get; private set; }
    public static int MovementGeneration { get; private set; }
    public static int MovementPreviewRevision { get; private set; }

    public static void ApplyMovementPreview(string content, int generation) {
        // MovementGeneration advances on every Awake and owner OnDestroy. A preview addressed to
        // an earlier generation, or arriving with no owner or character, is ignored.
        if (generation != MovementGeneration || movementOwner == null || movementOwner.Character == null) {
            return;
        }

        var payload = JObject.Parse(content);
        var profile = payload["movement"]!.ToString();
        // Validation runs before the character or predictor is touched, so a rejected profile
        // leaves both on the previous document.
        MotionTuning.Validate(profile);
        movementOwner.Character.ApplyMovementTuning(profile);
        // Keep movement dynamics and prediction settings on the same profile, and discard queued
        // authoritative snapshots produced under the previous document.
        movementOwner.ReconfigurePrediction(profile);
        MovementPreviewActive = (bool)payload["active"]!;
        MovementPreviewJson = MovementPreviewActive ? profile : null;
        MovementPreviewRevision++;
        // Setting this to one before the current tick means states for ticks already passed are
        // ignored. A state for the current tick or later is still accepted under the new profile.
        movementOwner._lastReconciledTick = movementOwner._tick - 1;
        while (movementOwner._receivedStates.TryDequeue(out _)) {
        }
    }

    // Presentation state differs between input clients and simulation-host clients. The movement
    // preview is global, so only the current input owner may apply it.
    private void Awake()
    {
        KinematicCharacterSystem.EnsureCreation();
        _previousAutoSimulation = KinematicCharacterSystem.Settings.AutoSimulation;
        _previousInterpolation = KinematicCharacterSystem.Settings.Interpolate;
        // Simulation and interpolation are driven by hand from Update and LateUpdate. The previous
        // settings are restored only by the instance that still owns movement.
        KinematicCharacterSystem.Settings.AutoSimulation = false;
        KinematicCharacterSystem.Settings.Interpolate = false;
        movementOwner = this;
        MovementGeneration++;
        MovementPreviewActive = false;
        MovementPreviewJson = null;
        string[] argv = SystemEnvironment.GetCommandLineArgs();
        // The bound stops one short because each flag reads the argument after it. A flag given as
        // the last argument is ignored.
        for (int i = 0; i < argv.Length - 1; i++)
        {
            if (argv[i] == "-renderInterpolation")
            {
                _legacyInterpolation = argv[i + 1] == "legacy";
            }

            // Capture artifacts need to sample the same committed movement at a higher
            // presentation rate. This does not alter the fixed prediction tick or input cadence.
            if (argv[i] == "-targetFrameRate" &&
                int.TryParse(argv[i + 1], out var targetFrameRate) &&
                targetFrameRate > 0)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = targetFrameRate;
            }
        }
        NetworkClientPacketHandler.OnStatePayloadReceived += OnStatePayloadReceived;
        NetworkClientPacketHandler.OnTeleportReceived += OnTeleportReceived;
        FloatingOrigin.Shifted += OnOriginShifted;
        UserSettings.Changed += ApplyCameraFollowSettings;
    }

    private void OnDestroy()
    {
        // A newer instance may have claimed ownership already. An older instance being destroyed
        // then must not restore settings or clear the preview under it.
        if (movementOwner == this)
        {
            KinematicCharacterSystem.Settings.AutoSimulation = _previousAutoSimulation;
            KinematicCharacterSystem.Settings.Interpolate = _previousInterpolation;
            movementOwner = null;
            MovementGeneration++;
            MovementPreviewActive = false;
            MovementPreviewJson = null;
        }
        NetworkClientPacketHandler.OnStatePayloadReceived -= OnStatePayloadReceived;
        NetworkClientPacketHandler.OnTeleportReceived -= OnTeleportReceived;
        FloatingOrigin.Shifted -= OnOriginShifted;
        UserSettings.Changed -= ApplyCameraFollowSettings;
    }

    /// <summary>
    /// A floating-origin shift moves every rendered position by delta. Shifting the reference too
    /// keeps the shift from appearing as a huge displacement.
    /// </summary>
    private void OnOriginShifted(Vector3 delta) => _lastRenderedPosition -= delta;

    /// <summary>
    /// Sets running and auto-forward together (client only).
    /// </summary>
    public static void SetAutoRun(bool on)
    {
        AutoForward = on;
        Running = on;
    }

    private void Start()
    {
        if (!Application.isBatchMode)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        CharacterCamera.SetFollowTransform(Character.CameraFollowPoint);
        ApplyCameraFollowSettings();

        // Ignore the character's colliders for camera obstruction checks
        CharacterCamera.IgnoredColliders.Clear();
        CharacterCamera.IgnoredColliders.AddRange(Character.GetComponentsInChildren<Collider>());
    }

    // Shift with the wheel, or the plus/minus keys, adjust the walking pace. Returns true when shift took the wheel.
    private bool AdjustSpeed(float wheel)
    {
        var before = SpeedFactor;
        var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        // The wheel changes pace only while shift is held: 0.5 per wheel unit.
        var step = shift ? wheel * SpeedStepPerWheel : 0f;
        if (shift && wheel != 0f)
        {
            shiftUsed = true;
        }
        // Holding plus or minus changes the pace steadily until it reaches either bound.
        if (Input.GetKey(KeyCode.KeypadPlus) || Input.GetKey(KeyCode.Plus) || Input.GetKey(KeyCode.Equals))
        {
            // At 0.6 per second, holding plus from the 0.2 floor reaches 1 in about 1.33 s.
            step += SpeedPerSecond * Time.deltaTime;
        }

        if (Input.GetKey(KeyCode.KeypadMinus) || Input.GetKey(KeyCode.Minus))
        {
            step -= SpeedPerSecond * Time.deltaTime;
        }

        if (Input.GetKeyDown(KeyCode.Keypad0) || Input.GetKeyDown(KeyCode.Alpha0))
        {
            // The reset happens before any held-key step, so holding plus together with 0 moves
            // away from the default in the same frame.
            SpeedFactor = DefaultSpeedFactor;
        }

        if (step != 0f)
        {
            SpeedFactor = Mathf.Clamp(SpeedFactor + step, MinSpeedFactor, 1f);
        }

        if (!Mathf.Approximately(before, SpeedFactor))
        {
            ShowSpeed();
        }
        // This returns whether shift is held, even with no wheel input. Holding shift therefore
        // always keeps the wheel from zooming.
        return shift;
    }

    // Shift+W toggles auto-forward, W or S alone clears it. Releasing shift toggles running,
    // unless shift was used together with another key or the wheel while it was held.
    private void UpdateRunToggles()
    {
        var shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        var shiftDown = Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift);
        var shiftUp = Input.GetKeyUp(KeyCode.LeftShift) || Input.GetKeyUp(KeyCode.RightShift);
        if (shiftDown)
        {
            // A fresh shift press forgets earlier combined use. Only keys used during this hold
            // suppress the toggle.
            shiftUsed = false;
        }
        if (Input.GetKeyDown(KeyCode.W))
        {
            if (shiftHeld)
            {
                AutoForward = !AutoForward;
                shiftUsed = true;
            }
            else
            {
                AutoForward = false;
            }
        }

        if (Input.GetKeyDown(KeyCode.S))
        {
            AutoForward = false;
        }

        // This requires that neither shift key is still held. Releasing one of two held shifts
        // does not toggle.
        if (shiftUp && !shiftUsed && !shiftHeld)
        {
            Running = !Running;
            ShowSpeed();
        }
    }


    private void Update()
    {
        // Edges are gathered before any early return. On frames that skip the capture they stay
        // latched until a later capture clears them.
        GetKeysDown();
        if (Time.unscaledDeltaTime > HitchLogSeconds)
        {
            UnityLogger.Warn($"[InputClient] HITCH frame {Time.unscaledDeltaTime * 1000f:F0} ms");
        }

        if (ClientStateSync.IsStale)
        {
            // Stale peers cannot influence this host's predictions. Drop their live intents entirely
            // before the first replacement can be sampled.
            _inputLatch.Clear();
            // The accumulator is cleared so that leaving the stale state does not run a burst of
            // catch-up ticks.
            _tickTimer = 0f;
            while (_receivedStates.TryDequeue(out _))
            {
            }

            return;
        }

        // Requires the server movement profile and map state; a simulation-host client receives
        // both before joining. There is no local simulation mode.
        if (!EnsureSharedMovement())
        {
            return;
        }


        // The simulation may tick below the render frame rate. Catch-up ticks are bounded per frame.
        var fixedDeltaTime = FixedTickSeconds;
        // The accumulator is capped at five ticks, 0.1 s of simulation. After a 300 ms hitch only
        // five catch-up ticks run and the other 200 ms are dropped, so a long stall cannot queue
        // an unbounded burst of predictions and sends.
        _tickTimer = Mathf.Min(_tickTimer + Time.deltaTime, fixedDeltaTime * MaxTicksPerFrame);
        FloatingOriginScene.RebaseIfNeeded(Character.Motor.TransientPosition);

        // Teleports go first. A lifecycle teleport drains the state queue, so reconciliation below
        // never applies a state from before it.
        ApplyTeleports();
        HandleServerReconciliation();
        // While a snapshot is awaited, the accumulator and latch are cleared every frame, so no
        // input sampled in the meantime becomes a tick once it arrives.
        if (_awaitingCompleteSnapshot)
        {
            // Existing predictions remain authoritative, but no invented ticks can be created until
            // the current protocol's snapshot and every predicted solid position match.
            _tickTimer = 0f;
            _inputLatch.Clear();
            return;
        }

        // One capture per render frame. It can be consumed by zero, one, or several deterministic
        // fixed ticks, without letting frame rate chop a direction into discrete ticks.
        CollectInputPayload(out _sampledWireInput);
        if (ClientInputFocus.BlocksMovement)
        {
            // A panel can take keyboard focus mid-hold. Its opening and later relaxation are frame
            // artifacts, while news of any key already held must not grow into a remote walk.
            _inputLatch.Clear();
        }
        _inputLatch.Offer(ToMovementInput(_sampledWireInput), Character.Swimming);

        // No full tick has elapsed yet.
        if (_tickTimer < fixedDeltaTime)
        {
            return;
        }

        // Capture previous poses only when every fixed step can be consumed. The final snapshot is
        // committed in LateUpdate.
        if (_legacyInterpolation)
        {
            KinematicCharacterSystem.PreSimulationInterpolationUpdate(fixedDeltaTime);
        }
        SyncPredictionStructures();
        MovementInput stepInput = default;
        while (_tickTimer >= fixedDeltaTime)
        {
            _tickTimer -= fixedDeltaTime;
            if (!_legacyInterpolation)
            {
                KinematicCharacterSystem.PreSimulationInterpolationUpdate(fixedDeltaTime);
            }
            // The latch hands this tick the union of every button edge sampled since the previous
            // one, so a frame hitch over several ticks neither drops nor reorders any of them.
            var committedInput = _inputLatch.Consume(++_tick);
            // Axes and camera rotation come from this frame's single capture, while button edges
            // come from the latch. The payload then reports exactly what the predictor consumed
            // for this tick.
            var wireInput = _sampledWireInput;
            wireInput.tick = _tick;
            wireInput.JumpDown = committedInput.Jump;
            wireInput.CrouchDown = committedInput.CrouchPressed;
            wireInput.CrouchUp = committedInput.CrouchReleased;
            wireInput.ProneDown = committedInput.Prone;
            wireInput.RollDown = committedInput.Roll;
            // This is a ring indexed by tick modulo 1024, so tick 1025 overwrites the slot of tick
            // 1. Replay reads the same slot, which stays valid only while the unacknowledged span
            // is shorter than the ring.
            _wireInputs[_tick % BUFFER_SIZE] = wireInput;
            _prediction.Predict(committedInput);
            PresentPrediction(snap: false);

            // Resend the newest unacknowledged inputs so a lost datagram is healed by the next one.
            var replayStart = Mathf.Max(_tick - 3, (int)_prediction.AcknowledgedTick + 1);
            for (var replayTick = replayStart; replayTick <= _tick; replayTick++)
            {
                // Only ticks the predictor still holds are resent. stepInput is just scratch for
                // the lookup; the packet comes from the wire ring.
                if (_prediction.TryGetInput(replayTick, out stepInput))
                {
                    SendToServer(_wireInputs[replayTick % BUFFER_SIZE]);
                }
            }
        }
        // End the interpolation window with the last fixed pose.
        KinematicCharacterSystem.PostSimulationInterpolationUpdate(fixedDeltaTime);
    }

    private void LateUpdate()
    {
        if (_legacyInterpolation)
        {
            KinematicCharacterSystem.CustomInterpolationUpdate();
        }
        else
        {
            // Interpolate between the completed fixed poses by accumulator fraction.
            KinematicCharacterSystem.CustomInterpolationUpdate(_tickTimer / FixedTickSeconds);
        }
        MeasureRenderSmoothness();

        // Rotate planar direction vector to take into account any rotation delta on the character's planar movement direction induced by a PhysicsMover
        if (CharacterCamera.RotateWithPhysicsMover && Character.Motor.AttachedRigidbody != null)
        {
            CharacterCamera.PlanarDirection = Character.Motor.AttachedRigidbody.GetComponent<PhysicsMover>().RotationDeltaFromInterpolation * CharacterCamera.PlanarDirection;
            CharacterCamera.PlanarDirection = Vector3.ProjectOnPlane(CharacterCamera.PlanarDirection, Character.Motor.CharacterUp).normalized;
        }

        // Place the camera follow point just below the top of the capsule.
        CapsuleCollider capsule = Character.Motor.Capsule;
        // The 0.2 offset comes from MinSpeedFactor, so changing the pace floor also moves the
        // follow point.
        Character.CameraFollowPoint.localPosition = Vector3.up * (capsule.center.y + capsule.height * 0.5f - MinSpeedFactor);
        
        // Handle camera input
        HandleCameraInput();
    }

    /// <summary>
    /// Measures how evenly the body advances on screen while moving on the ground, as the ratio of
    /// rendered displacement to the distance its velocity predicts. A one-frame stall shows up as a
    /// ratio near 0 followed by a double ratio.
    /// </summary>
    private void MeasureRenderSmoothness()
    {
        var position = Character.Motor.Transform.position;
        if (_hasRenderedPosition && Time.time - _lastTeleportTime > TeleportGraceSeconds)
        {
            var velocity = Character.Motor.BaseVelocity;
            var speed = velocity.magnitude;
            var stepped = speed * Time.deltaTime;
            // Moving on stable ground only: teleports, corrections, long frames and airborne arcs are excluded.
            if (speed > 1f && Character.Motor.GroundingStatus.IsStableOnGround && Time.deltaTime < 0.05f && !_correctedThisFrame)
            {
                var displacement = Vector3.Distance(position, _lastRenderedPosition);
                MovingFrames++;
                // At 5 m/s and a 16 ms frame the expected step is 0.08 units, so a frame that
                // moves less than 0.02 units counts as a stall.
                if (displacement < stepped * 0.25f)
                {
                    RenderStallFrames++;
                }

                var ratio = displacement / stepped;
                MaxRenderStepRatio = Mathf.Max(MaxRenderStepRatio, ratio);
                var up = Character.Motor.CharacterUp;
                // This is the rendered displacement along the character's up, minus what the
                // vertical part of velocity predicts for this frame.
                var residual = Vector3.Dot(position - _lastRenderedPosition, up) - Vector3.Dot(velocity, up) * Time.deltaTime;
                // The counter increments only when the threshold is exceeded, because of
                // short-circuiting, so at most 12 lines are logged per session.
                if (Mathf.Abs(residual) > 0.02f && _loggedResiduals++ < 12)
                {
                    UnityLogger.Info(
                        $"[InputClient] vertical residual {residual:F4} dt={Time.deltaTime:F4} "
                        + $"v={velocity.magnitude:F2} vUp={Vector3.Dot(velocity, up):F3} "
                        + $"step={displacement:F3} stepUp={Vector3.Dot(position - _lastRenderedPosition, up):F3} "
                        + $"tickTimer={_tickTimer:F4} pos={position} grounded={Character.Motor.GroundingStatus.IsStableOnGround} "
                        + $"slope={Character.Motor.GroundingStatus.GroundNormal}");
                }
                MaxVerticalResidual = Mathf.Max(MaxVerticalResidual, Mathf.Abs(residual));
                _verticalResidualSquares += (double)residual * residual;

                _stepRatioSum += ratio;
                _stepRatioSquares += (double)ratio * ratio;
            }
        }

        // The reference position is updated on every frame, including excluded ones, so each
        // measured displacement spans exactly one frame.
        _lastRenderedPosition = position;
        _hasRenderedPosition = true;
        _correctedThisFrame = false;
    }

    /// <summary>
    /// This only enqueues. Update drains the queue, so the state is never applied here.
    /// </summary>
    public void OnStatePayloadReceived(StatePayload serverState) {
        _receivedStates.Enqueue(serverState);
    }

    /// <summary>Authoritative lifecycle action from the latest server state or teleport (client only).</summary>
    public CharacterWorkAction AuthoritativeWorkAction { get; private set; }

    /// <summary>
    /// Queues an authoritative teleport from the server; it is applied on the next frame.
    /// </summary>
    public void OnTeleportReceived(StatePayload state) {
        _receivedTeleports.Enqueue(state);
    }

    private void ApplyTeleports() {
        while (_receivedTeleports.TryDequeue(out var state)) {
            LastAuthoritativePosition = state.position;
            LastAuthoritativeFlying = state.flying;
            AuthoritativeWorkAction = (CharacterWorkAction)state.workAction;
            var authoritativePosition = new Vec3d(state.position.x, state.position.y, state.position.z);
            MovementState decoded;
            if (state.movementState != null && state.movementState.Length != 0) {
                decoded = MovementStateCodec.Decode(state.movementState);
                _awaitingCompleteSnapshot = false;
                _hasCompleteMovementSnapshot = true;
            }
            else
            {
                _hasCompleteMovementSnapshot = false;
                decoded = MovementState.At(authoritativePosition);
                // A negative tick becomes LastTick 0, so the reset state never carries a negative
                // tick into numbering.
                decoded.LastTick = state.tick < 0 ? 0 : state.tick;
            }

            // A negative tick is a complete lifecycle replacement, not a temporarily stale history.
            // Only an in-place ACK/correction whose retained lineage is unavailable needs a hard
            // acknowledged reset.
            if (state.tick < 0)
            {
                _prediction!.Reset(decoded);
                _inputLatch.Clear();
                Array.Clear(_wireInputs, 0, _wireInputs.Length);
                while (_receivedStates.TryDequeue(out _))
                {
                }
            }
            else if (!_prediction!.Reconcile(decoded, acceptCurrentAcknowledgement: true))
            {
                _prediction.Reset(decoded);
            }

            // Tick numbering restarts from the predictor's state, not from the payload tick, so
            // the next fixed tick is one past it.
            _tick = (int)_prediction.State.LastTick;
            _lastReconciledTick = (int)_prediction.AcknowledgedTick;
            _facing = state.rotation * Vector3.forward;
            PresentPrediction(snap: true);

            // Rebase the origin around the landing position now.
            FloatingOriginScene.RebaseIfNeeded(Character.Motor.TransientPosition);
            CharacterCamera.ResetDelayedFollow();

            // Ask the terrain for the landing ground now instead of waiting for the next tile scan.
            MapManager.EnsureGroundNow(Character.Motor.TransientPosition);

            Teleports++;
            _lastTeleportTime = Time.time;
            LastTeleportTarget = state.position;
            // Clearing the accumulator stops the frame that applied the teleport from running
            // catch-up ticks out of the pre-teleport time.
            _tickTimer = 0f;
        }
    }

    private void SendToServer(InputPayload inputPayload) {
        var networkPacket = new NetworkPacket {
            PacketType = NetworkPacketType.INPUT,
            PacketData = UnitySerializer.Serialize(inputPayload),
            Tick = inputPayload.tick
        };

        GameClient.NetworkClient.Send(networkPacket);
    }

    private void HandleServerReconciliation() {
        var hasNewState = false;
        var latestState = new StatePayload();
        while (_receivedStates.TryDequeue(out var serverState)) {
            StatesReceived++;
            // Datagrams can arrive out of order (packet merging and loss recovery):
            // only ever reconcile forward in time.
            if (hasNewState && serverState.tick <= latestState.tick) {
                continue;
            }

            latestState = serverState;
            hasNewState = true;
        }

        // States at or before the last reconciled tick are dropped. Starting from -1 lets a tick 0
        // state through.
        if (!hasNewState || latestState.tick <= _lastReconciledTick) {
            return;
        }
        if (latestState.movementState is not { Length: > 0 }) {
            if (!_reportedMissingSnapshot) {
                UnityLogger.Error("[InputClient] authoritative movement snapshot missing; shared prediction requires the current simulation-host protocol");
                _reportedMissingSnapshot = true;
            }

            // Inputs already predicted and pose mutations are not an authoritative state. Neither
            // may fork while the server omits or changes the protocol snapshot.
            _awaitingCompleteSnapshot = true;
            return;
        }

        // Hold new ticks until the snapshot is decoded and its tick matches the acknowledgement.
        _awaitingCompleteSnapshot = true;
        var authoritative = MovementStateCodec.Decode(latestState.movementState);
        if (authoritative.LastTick != latestState.tick) {
            throw new FormatException("movement_ack_tick_mismatch");
        }
        _awaitingCompleteSnapshot = false;
        LastAuthoritativePosition = latestState.position;
        LastAuthoritativeFlying = latestState.flying;
        AuthoritativeWorkAction = (CharacterWorkAction)latestState.workAction;

        // The predictor, not the wire payload, owns timestamp monotonicity. Telemetry copies it.
        if (!_prediction!.Reconcile(authoritative, !_hasCompleteMovementSnapshot)) {
            return;
        }

        _hasCompleteMovementSnapshot = true;
        _tick = (int)_prediction.State.LastTick;
        _lastReconciledTick = (int)_prediction.AcknowledgedTick;
        var displayError = (float)_prediction.LastPositionError;
        // Errors above 0.1 units count as corrections. Errors of 2 units or more, or any loss of
        // history, also count as snaps and are presented without smoothing.
        if (displayError > 0.1f || _prediction.HistoryLost) {
            Corrections++;
            _correctedThisFrame = true;
            if (displayError >= SnapDistance || _prediction.HistoryLost) {
                Snaps++;
            }

            if (Corrections <= MaxLoggedCorrections) {
                UnityLogger.Info($"[InputClient] shared correction {displayError:F6} ack={latestState.tick} replay={_prediction.Pending} historyLost={_prediction.HistoryLost}");
            }
        }

        PresentPrediction(snap: _prediction.HistoryLost || displayError >= SnapDistance);
    }

    /// <summary>
    /// Frames in which the player turned the camera while the cursor was unlocked, i.e. while
    /// holding middle mouse.
    /// </summary>
    public int UnlockedOrbitFrames { get; private set; }

    /// <summary>Total angle, in degrees, the camera turned across the frames that <see cref="UnlockedOrbitFrames"/> counts.</summary>
    public float UnlockedOrbitDegrees { get; private set; }

    /// <summary>
    /// Handles the camera's updating and input
    /// </summary>
    private void HandleCameraInput()
    {
        long started = FrameTrace.Begin();
        try
        {
            UpdateCameraInput();
        }
        finally
        {
            FrameTrace.End(FrameSlot.Camera, started);
        }
    }

    private void UpdateCameraInput()
    {
        {
            // Create the look input vector for the camera
            var mouseLookAxisUp = Input.GetAxisRaw(MouseYInput);
            var mouseLookAxisRight = Input.GetAxisRaw(MouseXInput);
            var lookInputVector = new Vector3(mouseLookAxisRight, mouseLookAxisUp, 0f);

            // Prevent moving the camera while the cursor isn't locked. Middle mouse alone remains
            // usable for zoom and unlocked orbit; a focused panel must not turn into world camera input.
            if ((Cursor.lockState != CursorLockMode.Locked && !Input.GetMouseButton(2)) || ClientInputFocus.BlocksGameplay)
            {
                lookInputVector = Vector3.zero;
            }

            // The wheel axis is negated before it reaches the camera.
            var wheelInput = ClientInputFocus.BlocksCameraScroll ? 0f : -Input.GetAxis(MouseScrollInput);
            // A focused panel or server map must not receive gameplay pace changes from either pad.
            if (!ClientInputFocus.BlocksGameplay && AdjustSpeed(wheelInput))
            {
                wheelInput = 0f;
            }

            var sensitivity = UserSettings.UiNumber("mouseSensitivity", 1f);
            // Mouse wheel does not override zoom beyond the user's preferred outer distance.
            CharacterCamera.MaxDistance = UserSettings.UiNumber("maxZoomDistance", 40f);
            // Lowering the maximum zoom in settings also pulls the current target distance in.
            CharacterCamera.TargetDistance = Mathf.Min(CharacterCamera.TargetDistance, CharacterCamera.MaxDistance);
            var cameraRotation = CharacterCamera.transform.rotation;
            CharacterCamera.UpdateWithInput(Time.deltaTime, wheelInput, lookInputVector * sensitivity);

            // Only turns made while the cursor is unlocked with middle mouse held, and with
            // nonzero look input, are counted.
            if (Cursor.lockState != CursorLockMode.Locked && Input.GetMouseButton(2) && lookInputVector.sqrMagnitude > 0f)
            {
                UnlockedOrbitFrames++;
                UnlockedOrbitDegrees += Quaternion.Angle(cameraRotation, CharacterCamera.transform.rotation);
            }
            // Perspective toggle: a panel or menu owns its own keys, not the world camera.
            if (!ClientInputFocus.BlocksGameplay && Input.GetKeyDown(KeyBindings.Get("perspective")))
            {
                CharacterCamera.TargetDistance = ClientCameraPreferences.ToggleDistance(
                    CharacterCamera.TargetDistance,
                    ref previousThirdPersonDistance,
                    CharacterCamera.DefaultDistance,
                    CharacterCamera.MaxDistance);
            }
        }
    }

    float previousThirdPersonDistance;

    /// <summary>Fresh scenes and login start from the configured preference, not a previous toggle.</summary>
    public void ResetCameraDistance()
    {
        previousThirdPersonDistance = 0f;
        if (CharacterCamera != null)
        {
            CharacterCamera.TargetDistance = CharacterCamera.DefaultDistance;
            CharacterCamera.ResetDelayedFollow();
        }
    }

    private void ApplyCameraFollowSettings()
    {
        if (CharacterCamera == null)
        {
            return;
        }

        CharacterCamera.DelayedThirdPersonFollow = true;
        CharacterCamera.FollowDeadzone = CameraSetting("cameraFollowDeadzone");
        CharacterCamera.FollowDelay = CameraSetting("cameraFollowDelay");
        CharacterCamera.FollowSmoothTime = CameraSetting("cameraFollowSmoothTime");
        CharacterCamera.RotationDelay = CameraSetting("cameraRotationDelay");
        CharacterCamera.RotationSmoothTime = CameraSetting("cameraRotationSmoothTime");
        CharacterCamera.ResetDelayedFollow();
    }

    private static float CameraSetting(string key)
    {
        var value = UserSettings.UiNumber(key, ThirdPersonCameraSettings.Default(key));
        // A stored value that fails validation falls back to the default for that key.
        return ThirdPersonCameraSettings.IsValid(key, value)
            ? value
            : ThirdPersonCameraSettings.Default(key);
    }

    void ShowSpeed()
    {
        // While running, the toast shows 100% whatever the pace factor.
        var ratio = Running ? 1f : SpeedFactor;
        var maxMpS = Character.MaxStableMoveSpeed * ratio * Character.MoveSpeedFactor;
        ClientToast.Show(string.Format(CultureInfo.CurrentCulture, Localization.Ui("speed_changed"),
            Mathf.RoundToInt(ratio * 100f), 100, maxMpS));
    }

    private void GetKeysDown()
    {
        if (!ClientInputFocus.BlocksMovement)
        {
            UpdateRunToggles();
        }
        var rollKey = KeyBindings.Get("roll");

        // While movement is blocked, all latched edges are discarded. The gesture gate is still
        // told whether roll is held, so a hold that started behind a panel is not read as new.
        if (ClientInputFocus.BlocksMovement)
        {
            WasJumpDown = false;
            WasCrouchDown = false;
            WasCrouchUp = false;
            WasRollDown = false;
            WasProneDown = false;
            _gestures.Block(Input.GetKey(rollKey));
            return;
        }
        var blockMotionGestures = ClientInputFocus.BlocksMotionGestures;

        // A jump press stays latched across frames until a capture clears it.
        if (!WasJumpDown)
        {
            WasJumpDown = Input.GetKeyDown(KeyBindings.Get("jump"));
        }

        var crouchDown = Input.GetKeyDown(KeyBindings.Get("crouch"));
        if (crouchDown)
        {
            WasCrouchDown = true;
        }
        if (_gestures.Prone(blockMotionGestures, crouchDown, Time.unscaledTimeAsDouble))
        {
            WasProneDown = true;
        }

        if (!WasCrouchUp)
        {
            WasCrouchUp = Input.GetKeyUp(KeyBindings.Get("crouch"));
        }

        // A roll needs a movement direction; auto-forward counts as one.
        var directionalMovement = AutoForward
            || Mathf.Abs(Input.GetAxisRaw(VerticalInput)) > 0.1f
            || Mathf.Abs(Input.GetAxisRaw(HorizontalInput)) > 0.1f;
        var rollKeyDown = Input.GetKeyDown(rollKey);
        if (_gestures.Roll(blockMotionGestures, rollKeyDown, Input.GetKey(rollKey), directionalMovement))
        {
            WasRollDown = true;
        }

        if (Input.GetKeyDown(KeyBindings.Get("cursorLock")))
        {
            if (Cursor.lockState != CursorLockMode.Locked)
            {
                Cursor.lockState = CursorLockMode.Locked;
            }
            else
            {
                Cursor.lockState = CursorLockMode.None;
            }
            Cursor.visible = Cursor.lockState != CursorLockMode.Locked;
        }
    }

    /// <summary>
    /// Samples this frame's movement intent without advancing tick numbering. Pressed and released
    /// buttons are latched until they are consumed so no edge disappears between frames.
    /// </summary>
    private void CollectInputPayload(out InputPayload inputPayload)
    {
        inputPayload = new InputPayload();

        var movementBlocked = ClientInputFocus.BlocksMovement;
        var forward = movementBlocked ? 0f : Input.GetAxisRaw(VerticalInput);
        // Auto-forward takes over only when not pulling backward. Pressing S also clears it in
        // UpdateRunToggles.
        if (AutoForward && forward >= 0f)
            forward = 1f;

        // Clamping keeps diagonals from being faster. With both axes at 1 each becomes about
        // 0.707, and at the default 0.45 pace each ends near 0.318.
        var moveVec = Vector2.ClampMagnitude(new Vector2(movementBlocked ? 0f : Input.GetAxisRaw(HorizontalInput), forward), 1f) * (Running ? 1f : SpeedFactor);
        inputPayload.MoveAxisForward = ClientTestAutomation.OverrideForward(moveVec.y);
        inputPayload.MoveAxisRight = ClientTestAutomation.OverrideRight(moveVec.x);
        inputPayload.CameraRotation = ClientTestAutomation.OverrideCameraRotation(CharacterCamera.Transform.rotation);
        inputPayload.JumpDown = WasJumpDown || ClientTestAutomation.ConsumeJump();
        inputPayload.CrouchDown = WasCrouchDown;
        // A release captured together with a press is held back instead of sent in the same
        // payload.
        inputPayload.CrouchUp = WasCrouchUp && !WasCrouchDown;
        inputPayload.RollDown = WasRollDown;
        inputPayload.ProneDown = WasProneDown;

        // While flying or swimming, jump and crouch drive the altitude instead: held keys, so neither a tap nor
        // a panel holding focus hands over a one-frame edge the server could never unwind.
        if (Character.Flying || Character.Swimming)
        {
            inputPayload.JumpDown = !movementBlocked && (Input.GetKey(KeyBindings.Get("jump")) || ClientTestAutomation.FlightAscentRequested);
            inputPayload.CrouchDown = !movementBlocked && Input.GetKey(KeyBindings.Get("crouch"));
            // In flight and water the release flag is simply the opposite of the held crouch key.
            inputPayload.CrouchUp = !inputPayload.CrouchDown;
        }

        // Reset one-shot edges. A release is suppressed if the key was both pressed and released
        // before the client captured it; otherwise it must still reach the server.
        WasJumpDown = WasRollDown = WasProneDown = false;
        // When press and release both landed since the last capture, the release stays latched and
        // is sent with the next capture, after the press.
        WasCrouchUp = WasCrouchUp && WasCrouchDown;
        WasCrouchDown = false;
    }
}
