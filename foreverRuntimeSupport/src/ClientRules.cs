using System;
using System.Buffers.Binary;
using forever.Networking.NetworkPacket;

namespace forever.RuntimeSupport;

/// <summary>
/// How much map work an interaction may cost: labels wait until the view has settled, the
/// marker overlay is rebuilt at most 30 times a second, and a projection texture is never
/// larger than the displayed size needs.
/// </summary>
public sealed class MapInteractionBudget
{
    const float SettleSeconds = .25f, OverlayInterval = 1f / 30f;
    const int MinProjection = 64, MaxProjection = 1024;
    float lastChange = float.NegativeInfinity, lastRefresh = float.NegativeInfinity;

    /// <summary>Labels are hidden while the view changes and shown once it has been still for a moment.</summary>
    public bool LabelsVisible(float now, bool viewChanged)
    {
        if (viewChanged) lastChange = now;
        return now - lastChange >= SettleSeconds;
    }

    /// <summary>Whether a dirty, visible overlay may be rebuilt now.</summary>
    public bool RefreshOverlay(float now, bool visible, bool dirty)
    {
        if (!visible || !dirty || now - lastRefresh < OverlayInterval) return false;
        lastRefresh = now;
        return true;
    }

    /// <summary>The power of two at or above the displayed size, within 64..1024.</summary>
    public static int ProjectionSize(float displayedSize)
    {
        int size = MinProjection;
        while (size < MaxProjection && size < displayedSize) size *= 2;
        return size;
    }

    /// <summary>Diagonal key panning is as fast as straight panning.</summary>
    public static void NormalizePan(ref float right, ref float forward)
    {
        float length = MathF.Sqrt(right * right + forward * forward);
        if (length <= 1f) return;
        right /= length;
        forward /= length;
    }

    /// <summary>
    /// The open map held the character still: the map is shown and blocks movement without
    /// autorun, for at least a second with fresh server ticks, and neither the predicted nor the
    /// authoritative position moved more than 5 cm; a panned map has moved its centre, a
    /// stationary one has not.
    /// </summary>
    public static bool VerifyStationary(bool mapShown, bool movementBlocked, bool autoForward, float elapsed, bool fresh,
        float distance, float authorityDistance, bool panned, float centerDistance) =>
        mapShown && movementBlocked && !autoForward && elapsed >= 1f && fresh && distance <= .05f && authorityDistance <= .05f
        && (panned ? centerDistance > 1f : centerDistance <= .05f);
}

/// <summary>The world map's zoom: from 200 m up to a quarter of the planet's radius around the player.</summary>
public static class MapViewLimits
{
    const float MinimumRadius = 200f;

    public static float MaximumRadius(double sphereRadius) => Math.Max(MinimumRadius, (float)sphereRadius * .25f);

    public static float Clamp(float viewRadius, float sphereRadius) =>
        float.IsNaN(viewRadius) ? MaximumRadius(sphereRadius) : Math.Clamp(viewRadius, MinimumRadius, MaximumRadius(sphereRadius));
}

/// <summary>
/// Maps the server's sample times onto this machine's clock: the offset is the smallest
/// receive delay seen, given back slowly so a path that became slower is followed.
/// </summary>
public sealed class SnapshotPlaybackClock
{
    const double Relaxation = .01;
    double offset, lastReceived;

    public bool IsInitialized { get; private set; }

    public void Observe(double sampleTime, double receivedAt)
    {
        double delay = receivedAt - sampleTime;
        offset = IsInitialized ? Math.Min(offset + Relaxation * Math.Max(0, receivedAt - lastReceived), delay) : delay;
        lastReceived = receivedAt;
        IsInitialized = true;
    }

    /// <summary>The source time to show now, interpolationDelay behind the newest samples.</summary>
    public double RenderTime(double now, float interpolationDelay) => now - offset - interpolationDelay;

    public void Reset() => IsInitialized = false;
}

/// <summary>
/// The key gestures of movement: a double tap of crouch goes prone, and a roll needs a fresh
/// press with a direction. A press held while movement was blocked never counts once released
/// from the block.
/// </summary>
public sealed class MotionGestureGate
{
    const double DoubleTapSeconds = .35;
    double lastCrouchTap = double.NegativeInfinity;
    bool rollHeldWhileBlocked;

    public void Block(bool rollHeld)
    {
        rollHeldWhileBlocked = rollHeld;
        lastCrouchTap = double.NegativeInfinity;
    }

    public bool Prone(bool gesturesBlocked, bool crouchDown, double now)
    {
        if (gesturesBlocked) { lastCrouchTap = double.NegativeInfinity; return false; }
        if (!crouchDown) return false;
        bool doubleTap = now - lastCrouchTap <= DoubleTapSeconds;
        lastCrouchTap = doubleTap ? double.NegativeInfinity : now;
        return doubleTap;
    }

    public bool Roll(bool gesturesBlocked, bool rollDown, bool rollHeld, bool directional)
    {
        if (gesturesBlocked) { rollHeldWhileBlocked = rollHeld; return false; }
        if (!rollHeld) rollHeldWhileBlocked = false;
        return rollDown && !rollHeldWhileBlocked && directional;
    }
}

/// <summary>
/// F1..F15 presses seen as GUI events, dispatched to every handler that asks in the frame
/// they are seen or the next; key repeats of a held key are no new press.
/// </summary>
public sealed class FunctionKeyPressRouter
{
    const int Keys = 15;
    readonly bool[] held = new bool[Keys];
    readonly int[] seenAt = new int[Keys], dispatchedAt = new int[Keys];

    public FunctionKeyPressRouter() => Reset();

    public void Observe(int key, bool pressed, int frame)
    {
        if (key < 0 || key >= Keys) return;
        if (pressed && !held[key]) seenAt[key] = frame;
        held[key] = pressed;
    }

    public bool Consume(int key, int frame)
    {
        if (key < 0 || key >= Keys) return false;
        if (seenAt[key] >= 0 && frame >= seenAt[key] && frame <= seenAt[key] + 1)
        {
            dispatchedAt[key] = frame;
            seenAt[key] = -1;
        }
        else if (seenAt[key] >= 0 && frame > seenAt[key] + 1) seenAt[key] = -1;
        return dispatchedAt[key] == frame;
    }

    public void Reset()
    {
        Array.Clear(held);
        Array.Fill(seenAt, -1);
        Array.Fill(dispatchedAt, -1);
    }
}

/// <summary>
/// A character's jump sound at a world position (packet SoundEvent). Binary, 32 bytes: the
/// character (16), its sound sequence (int32), x, y, z (float32), little-endian.
/// </summary>
public sealed class CharacterSound
{
    const int Bytes = 32;

    public Guid CharacterId { get; set; }
    /// <summary>Rises with each sound of the character, so repeats and late ones are dropped.</summary>
    public int Sequence { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }

    public byte[] Encode()
    {
        Wire.Require(Valid(), "character_sound_invalid");
        byte[] bytes = new byte[Bytes];
        CharacterId.TryWriteBytes(bytes);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), Sequence);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(20), X);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(24), Y);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(28), Z);
        return bytes;
    }

    public static CharacterSound Decode(byte[] payload)
    {
        Wire.Require(payload != null && payload.Length == Bytes, "character_sound_invalid");
        var sound = new CharacterSound
        {
            CharacterId = new Guid(payload.AsSpan(0, 16)), Sequence = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(16)),
            X = BinaryPrimitives.ReadSingleLittleEndian(payload.AsSpan(20)), Y = BinaryPrimitives.ReadSingleLittleEndian(payload.AsSpan(24)),
            Z = BinaryPrimitives.ReadSingleLittleEndian(payload.AsSpan(28))
        };
        Wire.Require(sound.Valid(), "character_sound_invalid");
        return sound;
    }

    bool Valid() => CharacterId != Guid.Empty && Sequence >= 0 && float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
}

/// <summary>
/// Sections of the client's frame trace: FrameTrace.End(section, started) adds the time to
/// FrameTrace.Last[section]. One numbering for every caller: the update loop's phases 0 to 3,
/// the camera 4, the chat 5, the minimap 6, the terrain mesh 7, the globe's data and drawing 8
/// and 9.
/// </summary>
public static class FramePhase
{
    public const int Camera = 4, MapData = 8, MapRender = 9;
}

/// <summary>The frame trace section of the camera input.</summary>
public static class FrameSlot
{
    public const int Camera = FramePhase.Camera;
}

public enum ClientUpdateState
{
    Current,
    /// <summary>The server speaks a newer netcode: this client needs an update.</summary>
    ClientOutdated,
    /// <summary>The server speaks an older netcode than this client.</summary>
    ServerOutdated
}

/// <summary>Whether the selected server takes this client's netcode; a refusal (VersionMismatch) blocks the login until another server is chosen.</summary>
public static class ClientUpdateCheck
{
    public static ClientUpdateState State { get; private set; }
    public static bool ServerRejected => State != ClientUpdateState.Current;
    public static bool LoginBlocked => ServerRejected;

    /// <summary>The server's VersionMismatch answer (NetcodeInfo.FormatMismatch).</summary>
    public static void ReportServerMismatch(byte[] payload) =>
        State = NetcodeInfo.ParseMismatchServerVersion(payload) > ClientVersionInfo.NetcodeVersion ? ClientUpdateState.ClientOutdated : ClientUpdateState.ServerOutdated;

    /// <summary>Another server was selected: the last one's refusal no longer applies.</summary>
    public static void Recheck() => State = ClientUpdateState.Current;
}

public static class UnityAssetPaths
{
    /// <summary>
    /// The asset cache key of a spawned object's prefab: a path as the server names it, with
    /// forward slashes and lower-case like every bundle key, or a character body key's prefab.
    /// </summary>
    public static string PrefabPath(string assetName) =>
        assetName?.IndexOfAny(new[] { '/', '\\' }) >= 0 ? assetName.Replace('\\', '/').ToLowerInvariant() : CharacterBodyAssets.AssetPath(assetName);
}
