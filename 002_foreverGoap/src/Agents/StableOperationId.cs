/*
 * Derives deterministic GUIDs from operation inputs, so the same world seed, actor, command and
 * target always give the same ID and any differing input gives a different one. Each public method
 * checks its inputs and joins them with "|" behind a versioned tag to form a name. CreateV5 then
 * hashes that name with SHA-1 under a namespace GUID into the name-based version 5 layout.
 * Sequenced harvest IDs chain a second hash under the base harvest ID.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace forever.Goap.Agents
{
    /// <summary>Creates deterministic name-based (v5) UUIDs for durable operation identities.</summary>
    public static class StableOperationId
    {
        /// <summary>
        /// Every ID from this class depends on this namespace; changing it changes all of them.
        /// </summary>
        private static readonly Guid ReservationNamespace = new Guid("c4c41774-0138-4cf4-bfa1-705bfed74211");

        public static Guid ResourceHarvest(int worldSeed, Guid actorId, Guid commandId, string sourceId)
        {
            if (actorId == Guid.Empty) throw new ArgumentException("Actor ID is required.", nameof(actorId));
            if (commandId == Guid.Empty) throw new ArgumentException("Command ID is required.", nameof(commandId));
            if (string.IsNullOrWhiteSpace(sourceId)) throw new ArgumentException("Source ID is required.", nameof(sourceId));
            // Invariant formatting and the hyphen-free "N" form keep the name text identical
            // across machines and locales.
            return CreateV5(ReservationNamespace, string.Join("|", "resource-harvest:v3",
                worldSeed.ToString(CultureInfo.InvariantCulture), actorId.ToString("N"), commandId.ToString("N"), sourceId));
        }

        /// <summary>Creates a distinct, stable ID for each operation sequence of one harvest.
        /// Sequence zero reuses the original identity.</summary>
        public static Guid ResourceHarvest(int worldSeed, Guid actorId, Guid commandId, string sourceId, long operationSequence)
        {
            if (operationSequence < 0) throw new ArgumentOutOfRangeException(nameof(operationSequence));
            Guid operation = ResourceHarvest(worldSeed, actorId, commandId, sourceId);
            // Sequence zero returns the base ID unchanged. Other sequences hash under that base ID
            // as the namespace, so each differs per harvest and per sequence.
            return operationSequence == 0 ? operation
                : CreateV5(operation, "resource-harvest-sequence:v1|" + operationSequence.ToString(CultureInfo.InvariantCulture));
        }

        public static Guid ConstructionReservation(int worldSeed, Guid actorId, Guid commandId, Guid worksiteId, int costIndex, long pickupSequence)
        {
            if (actorId == Guid.Empty) throw new ArgumentException("Actor ID is required.", nameof(actorId));
            if (commandId == Guid.Empty) throw new ArgumentException("Command ID is required.", nameof(commandId));
            if (worksiteId == Guid.Empty) throw new ArgumentException("Worksite ID is required.", nameof(worksiteId));
            if (costIndex < 0) throw new ArgumentOutOfRangeException(nameof(costIndex));
            if (pickupSequence < 0) throw new ArgumentOutOfRangeException(nameof(pickupSequence));
            string name = string.Join("|", "construction-reservation:v1",
                worldSeed.ToString(CultureInfo.InvariantCulture), actorId.ToString("N"), commandId.ToString("N"),
                worksiteId.ToString("N"), costIndex.ToString(CultureInfo.InvariantCulture),
                pickupSequence.ToString(CultureInfo.InvariantCulture));
            return CreateV5(ReservationNamespace, name);
        }
        private static Guid CreateV5(Guid namespaceId, string name)
        {
            // ToByteArray stores the first three GUID fields little-endian. Swapping gives the
            // big-endian order the name hash is defined on, and the later swap restores the layout
            // the Guid constructor expects.
            byte[] namespaceBytes = namespaceId.ToByteArray(); SwapGuidByteOrder(namespaceBytes);
            byte[] nameBytes = Encoding.UTF8.GetBytes(name); byte[] payload = new byte[namespaceBytes.Length + nameBytes.Length];
            Buffer.BlockCopy(namespaceBytes, 0, payload, 0, namespaceBytes.Length); Buffer.BlockCopy(nameBytes, 0, payload, namespaceBytes.Length, nameBytes.Length);

            byte[] hash;
            // SHA-1 yields 20 bytes; only the first 16 are kept.
            using (SHA1 sha1 = SHA1.Create()) hash = sha1.ComputeHash(payload);
            byte[] value = new byte[16]; Buffer.BlockCopy(hash, 0, value, 0, value.Length);
            // Replaces the high nibble of byte 6 with 5 to mark version 5, and the next line sets
            // the top two bits of byte 8 to 10 for the standard variant.
            value[6] = (byte)((value[6] & 0x0f) | 0x50);
            value[8] = (byte)((value[8] & 0x3f) | 0x80);
            SwapGuidByteOrder(value);
            return new Guid(value);
        }

        /// <summary>
        /// Reverses the first four-byte field and the two following two-byte fields in place;
        /// applying it twice restores the input.
        /// </summary>
        private static void SwapGuidByteOrder(byte[] bytes)
        {
            (bytes[0], bytes[3]) = (bytes[3], bytes[0]);
            (bytes[1], bytes[2]) = (bytes[2], bytes[1]);
            (bytes[4], bytes[5]) = (bytes[5], bytes[4]);
            (bytes[6], bytes[7]) = (bytes[7], bytes[6]);
        }

    }
}
