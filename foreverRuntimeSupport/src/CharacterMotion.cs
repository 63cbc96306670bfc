using System;

namespace forever.RuntimeSupport;

/// <summary>One byte on the wire (MovementStateCodec); a decoded value must be defined.</summary>
public enum CharacterPosture : byte
{
    Standing,
    Crouched,
    Prone,
    Crawling,
    /// <summary>Free flight.</summary>
    Jump,
    Swim
}

/// <summary>
/// Posture, roll, jump and swim rules of the character solver. Server and client step with the
/// same rules, so a predicted tick ends where the authoritative one does.
/// </summary>
public static class CharacterMotionRules
{
    /// <summary>
    /// Releasing crouch stands a crouched body up, also when the release came with a press. A prone
    /// gesture lies down, or gets up from prone. Crouching and lying down need ground. Jump stands a
    /// crouched body up and lifts a prone one to crouching.
    /// </summary>
    public static CharacterPosture NextGroundPosture(CharacterPosture current, bool crouchPressed, bool crouchReleased, bool prone, bool jump, bool grounded)
    {
        if (prone && grounded) return current == CharacterPosture.Prone ? CharacterPosture.Standing : CharacterPosture.Prone;
        if (jump && current == CharacterPosture.Prone) return CharacterPosture.Crouched;
        if (jump || crouchReleased) return current == CharacterPosture.Crouched ? CharacterPosture.Standing : current;
        return crouchPressed && grounded ? CharacterPosture.Crouched : current;
    }

    public static float Countdown(float value, float deltaTime) => Math.Max(0f, value - deltaTime);

    /// <summary>
    /// A roll starts on the ground from standing or crouching, once the last roll and its cooldown
    /// are over, and only with a movement direction: the solver divides by the input magnitude.
    /// </summary>
    public static bool CanStartRoll(CharacterPosture posture, bool grounded, float rollRemaining, float rollCooldown, float inputMagnitude) =>
        grounded && (posture == CharacterPosture.Standing || posture == CharacterPosture.Crouched) && rollRemaining <= 0f && rollCooldown <= 0f && inputMagnitude > 0f;

    /// <summary>Share of the gap an exponential approach closes in one step; independent of tick rate.</summary>
    public static float Blend(float sharpness, float deltaTime) => 1f - MathF.Exp(-sharpness * deltaTime);

    /// <summary>The last RollRecoveryDuration seconds of a roll no longer propel.</summary>
    public static bool RollPropelling(float rollRemaining, float recoveryDuration) => rollRemaining > recoveryDuration;

    public static bool JumpAllowed(CharacterPosture posture) => posture == CharacterPosture.Standing;

    /// <summary>
    /// A swimmer floats with half its height under the surface: rising is cut so one step ends
    /// there. Sinking passes unchanged.
    /// </summary>
    public static float ClampSwimRise(float speed, float submergence, float height, float deltaTime) =>
        speed > 0f ? Math.Min(speed, Math.Max(0f, submergence - 0.5f * height) / deltaTime) : speed;

    /// <summary>
    /// Swimming starts where body and water depth pass 0.65 of the height and ends below 0.4, so a
    /// body floating at half its height keeps swimming and one walking out leaves the water.
    /// </summary>
    public static bool ShouldSwim(bool swimming, float submergence, float height, float shoreDepth)
    {
        float threshold = (swimming ? 0.4f : 0.65f) * height;
        return submergence > threshold && shoreDepth > threshold;
    }
}
