/*
 * Client-side prediction: Predict steps the solver each tick and stores the input in a ring buffer
 * indexed by tick modulo capacity. Reconcile starts from an authoritative state and replays the
 * stored inputs after its tick up to the latest predicted tick. If any needed input has been
 * overwritten or is missing, it snaps to the authoritative state and sets HistoryLost.
 * LastPositionError records how far the prediction was from the corrected result.
 */
namespace forever.Movement;

using System;
using forever.Terrain;

/// <summary>Client predicted history and server-state replay with a hard divergence boundary.</summary>
public sealed class MovementPrediction
{
    public const double TickSeconds = 1d / 50d;
    public const int DefaultCapacity = 1024;
    private readonly KinematicCharacterSolver solver;
    private readonly MovementInput[] inputs;
    private long acknowledged;
    public MovementState State { get; private set; }
    public long AcknowledgedTick => acknowledged;
    /// <summary>
    /// Count of unacknowledged ticks, clamped to 0 and to the buffer size.
    /// </summary>
    public int Pending => (int)Math.Min(inputs.Length, Math.Max(0, State.LastTick - acknowledged));
    public bool HistoryLost { get; private set; }
    public double LastPositionError { get; private set; }
    public MovementPrediction(KinematicCharacterSolver solver, MovementState state, int capacity = DefaultCapacity)
    {
        this.solver = solver ?? throw new ArgumentNullException(nameof(solver));
        if (capacity < 8) throw new ArgumentOutOfRangeException(nameof(capacity));
        inputs = new MovementInput[capacity]; Reset(state);
    }
    /// <summary>
    /// Clearing the buffer makes every slot's Tick 0, so TryGetInput rejects stale slots after a
    /// reset.
    /// </summary>
    public void Reset(MovementState state) { if (!Finite(state.Position) || state.Position.LengthSquared < 1 || !Finite(state.Velocity)) throw new ArgumentException("movement_state_invalid"); State = state; acknowledged = state.LastTick; HistoryLost = false; LastPositionError = 0; Array.Clear(inputs, 0, inputs.Length); }
    public void Predict(MovementInput input)
    {
        // Ticks must be exactly consecutive; gaps or repeats throw.
        if (input.Tick != State.LastTick + 1) throw new ArgumentException("movement_tick_not_sequential");
        MovementState next = State; solver.Step(ref next, in input, TickSeconds); inputs[(int)(input.Tick % inputs.Length)] = input; State = next;
    }
    public bool TryGetInput(long tick, out MovementInput input)
    {
        // Only ticks after the acknowledgement, not past the latest prediction, and still within
        // one buffer length can be read.
        input = default; if (tick <= acknowledged || tick > State.LastTick || State.LastTick - tick >= inputs.Length || tick < 0) return false;
        // The slot may have been overwritten by a later tick, so its stored Tick must match.
        input = inputs[(int)(tick % inputs.Length)]; return input.Tick == tick;
    }
    public bool Reconcile(MovementState authority, bool acceptCurrentAcknowledgement = false)
    {
        // Older states, and a repeat of the current acknowledgement unless explicitly accepted,
        // are ignored and return false.
        if (authority.LastTick < acknowledged || (authority.LastTick == acknowledged && !acceptCurrentAcknowledgement)) return false;
        if (!Finite(authority.Position) || !Finite(authority.Velocity) || authority.Position.LengthSquared < 1) throw new ArgumentException("movement_state_invalid");
        long latest = State.LastTick; MovementState replay = authority; HistoryLost = false;
        for (long tick = authority.LastTick + 1; tick <= latest; tick++)
        {
            // Replay cannot continue without every input, so the state falls back to the authority
            // and the error is measured against it.
            if (!TryGetInput(tick, out MovementInput input)) { double error = (State.Position - authority.Position).Length; Reset(authority); LastPositionError = error; HistoryLost = true; return true; }
            solver.Step(ref replay, in input, TickSeconds);
        }
        // Error is the gap between the old prediction and the corrected replay at the same latest
        // tick.
        LastPositionError = (State.Position - replay.Position).Length; State = replay; acknowledged = authority.LastTick; return true;
    }
    private static bool Finite(Vec3d p) => !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsNaN(p.Z) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y) && !double.IsInfinity(p.Z);
}
