/*
 * Merges input samples that arrive between simulation ticks so that one-shot buttons pressed in
 * between are not lost before the next Consume.
 */
namespace forever.Movement;

public sealed class MovementInputLatch
{
    private MovementInput sample;
    private bool swimming;
    /// <summary>
    /// Jump and CrouchPressed carry over only when neither this nor the previous sample was
    /// swimming, because in water they act as held vertical controls; the other buttons always
    /// accumulate.
    /// </summary>
    public void Offer(MovementInput input, bool swimming) { input.Jump |= !swimming && !this.swimming && sample.Jump; input.CrouchPressed |= !swimming && !this.swimming && sample.CrouchPressed; input.CrouchReleased |= sample.CrouchReleased; input.Roll |= sample.Roll; input.Prone |= sample.Prone; sample = input; this.swimming = swimming; }
    public MovementInput Consume(long tick)
    {
        MovementInput input = sample; input.Tick = tick;
        // Out of water the one-shot flags are cleared after being handed out once; in water Jump
        // and Crouch keep their latest held state.
        if (!swimming) { sample.Jump = false; sample.CrouchPressed = false; }
        sample.CrouchReleased = false; sample.Roll = false; sample.Prone = false;
        return input;
    }
    public void Clear() { sample = default; swimming = false; }
}
