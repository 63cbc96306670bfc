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

/// <summary>What an actor's body shows it working at; Craft while a player craft job is working.</summary>
public enum CharacterWorkAction : byte
{
    None,
    Craft
}

/// <summary>The motion an animator shows: posture, ground contact, roll, and a jump counter that wraps at 256.</summary>
public readonly struct CharacterMotionSnapshot
{
    public CharacterMotionSnapshot(CharacterPosture posture, bool grounded, bool rolling, int jumpSequence)
    {
        Posture = posture;
        Grounded = grounded;
        Rolling = rolling;
        JumpSequence = jumpSequence & 0xFF;
    }

    public CharacterPosture Posture { get; }
    public bool Grounded { get; }
    public bool Rolling { get; }
    /// <summary>Changes with each jump, so back-to-back jumps are told apart.</summary>
    public int JumpSequence { get; }

    /// <summary>Reads the motion bits of NetEntityData.motionState; an undefined posture is a FormatException.</summary>
    public static CharacterMotionSnapshot Unpack(int packed)
    {
        var posture = (CharacterPosture)(packed & 0xF);
        Wire.Require(Enum.IsDefined(posture), "character_motion_invalid");
        return new CharacterMotionSnapshot(posture, (packed & 0x10) != 0, (packed & 0x20) != 0, packed >> 8);
    }
}

/// <summary>
/// The one integer a remote body's animation travels in (NetEntityData.motionState): posture in
/// bits 0–3, grounded bit 4, rolling bit 5, jump sequence bits 8–15, work action bits 16–23.
/// </summary>
public static class CharacterWorkAnimation
{
    public static int Pack(CharacterMotionSnapshot motion, CharacterWorkAction work)
    {
        Wire.Require(Enum.IsDefined(motion.Posture) && Enum.IsDefined(work), "character_motion_invalid");
        return (int)motion.Posture | (motion.Grounded ? 0x10 : 0) | (motion.Rolling ? 0x20 : 0) | motion.JumpSequence << 8 | (int)work << 16;
    }

    /// <summary>Reads the work bits; an undefined action is a FormatException.</summary>
    public static CharacterWorkAction Unpack(int packed)
    {
        var work = (CharacterWorkAction)(packed >> 16 & 0xFF);
        Wire.Require(Enum.IsDefined(work), "character_motion_invalid");
        return work;
    }
}
