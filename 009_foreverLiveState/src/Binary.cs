/*
 * Computes CRC-32C checksums from a 256-entry lookup table built once when the type loads, and
 * defines a Guid-backed entity identity that rejects the empty Guid. Compute starts from zero.
 * Append continues from an earlier result, so feeding chunks in order gives the same value as one
 * pass over all the bytes. EntityId equality, hashing and ordering all depend only on its Guid.
 */
namespace forever.LiveState;

using System;
using forever.Terrain;
using Wire = forever.Codec.Wire;

/// <summary>CRC-32C (Castagnoli) over the reflected polynomial 0x82F63B78.</summary>
public static class Crc32C {
    private static readonly uint[] Table = BuildTable();
    private static uint[] BuildTable() {
        var table = new uint[256];
        for (uint index = 0u; index < 256u; index++) {
            uint value = index;
            for (int bit = 0; bit < 8; bit++) value = (value & 1u) != 0u ? (value >> 1) ^ 0x82F63B78u : value >> 1;
            table[(int)index] = value;
        }
        return table;
    }
    public static uint Compute(ReadOnlySpan<byte> data) => Append(0u, data);
    public static uint Append(uint crc, ReadOnlySpan<byte> data) {
        // Inverting on entry and exit lets a finished result be passed back in as crc; Compute's
        // zero becomes the all-ones starting register.
        uint value = ~crc;
        for (int index = 0; index < data.Length; index++) value = Table[(int)((value ^ data[index]) & 0xFFu)] ^ (value >> 8);
        return ~value;
    }
}

/// <summary>Stable first-party identity allocation. No engine GUID/object reference participates.</summary>
public readonly struct EntityId : IEquatable<EntityId>, IComparable<EntityId> {
    public readonly Guid Value;
    public EntityId(Guid value) {
        if (value == Guid.Empty) throw new ArgumentException("entity_id_empty", nameof(value));
        Value = value;
    }
    public static EntityId New() => new EntityId(Guid.NewGuid());
    /// <summary>
    /// Only default(EntityId) can be empty, because the constructor rejects Guid.Empty.
    /// </summary>
    public bool IsEmpty => Value == Guid.Empty;
    public bool Equals(EntityId other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is EntityId other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(EntityId other) => Value.CompareTo(other.Value);
    public static bool operator ==(EntityId a, EntityId b) => a.Equals(b);
    public static bool operator !=(EntityId a, EntityId b) => !a.Equals(b);
    public override string ToString() => Value.ToString("N");
}
