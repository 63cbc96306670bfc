/*
 * Serializes MovementState to a fixed 91-byte little-endian layout with a leading version byte 1,
 * in this order: tick, position, velocity, posture, grounded flag, both roll timers, roll
 * direction. Decode rejects the wrong length or version, any non-finite vector or timer, a
 * negative tick or timer, an undefined posture, and a position within one unit of the centre.
 */
namespace forever.Movement;

using System;
using System.IO;
using forever.RuntimeSupport;
using forever.Terrain;

public static class MovementStateCodec
{
    public static byte[] Encode(in MovementState state)
    {
        using MemoryStream stream = new(); using BinaryWriter w = new(stream);
        w.Write((byte)1); w.Write(state.LastTick); Write(w, state.Position); Write(w, state.Velocity);
        w.Write((byte)state.Posture); w.Write(state.Grounded); w.Write(state.RollRemaining); w.Write(state.RollCooldown); Write(w, state.RollDirection); return stream.ToArray();
    }
    public static MovementState Decode(byte[] bytes)
    {
        // 1 + 8 + 24 + 24 + 1 + 1 + 4 + 4 + 24 = 91 bytes.
        if (bytes is null || bytes.Length != 1 + sizeof(long) + 3 * sizeof(double) + 3 * sizeof(double) + 1 + 1 + 2 * sizeof(float) + 3 * sizeof(double)) throw new FormatException("movement_state_length");
        using MemoryStream stream = new(bytes, false); using BinaryReader r = new(stream);
        if (r.ReadByte() != 1) throw new FormatException("movement_state_version");
        MovementState value = new() { LastTick = r.ReadInt64(), Position = Read(r), Velocity = Read(r), Posture = (CharacterPosture)r.ReadByte(), Grounded = r.ReadBoolean(), RollRemaining = r.ReadSingle(), RollCooldown = r.ReadSingle(), RollDirection = Read(r) };
        if (value.LastTick < 0 || !Enum.IsDefined(typeof(CharacterPosture), value.Posture) || value.Position.LengthSquared < 1 || !Finite(value.RollRemaining) || !Finite(value.RollCooldown) || value.RollRemaining < 0 || value.RollCooldown < 0) throw new FormatException("movement_state_invalid");
        return value;
    }
    private static void Write(BinaryWriter w, Vec3d p) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
    private static Vec3d Read(BinaryReader r) { Vec3d p = new(r.ReadDouble(), r.ReadDouble(), r.ReadDouble()); if (!Finite(p.X) || !Finite(p.Y) || !Finite(p.Z)) throw new FormatException("movement_state_invalid"); return p; }
    private static bool Finite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
}
