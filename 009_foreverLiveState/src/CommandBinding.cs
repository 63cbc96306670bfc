/*
 * Turns a command envelope into a deterministic byte encoding and hashes it into a SHA-256
 * fingerprint. Fingerprint first hashes the payload, treating null as empty. It then hashes the
 * Canonical encoding of the envelope fields with that 32-byte payload hash appended.
 * SameFingerprint compares two fingerprints in fixed time.
 */
using System;
using System.Security.Cryptography;

namespace forever.LiveState
{
    /// <summary>Canonical authoritative command-body identity.</summary>
    public static class CommandBinding
    {
        /// <summary>
        /// Written as the first field, so changing it changes every fingerprint.
        /// </summary>
        public const string Version="forever.command-binding.v2";
        public const int HashBytes=32;
        public static byte[] Canonical(CommandEnvelope command, ReadOnlySpan<byte> contentHash)
        {
            if (command==null) throw new ArgumentNullException(nameof(command));
            if (contentHash.Length!=HashBytes) throw new ArgumentException("content_hash_length", nameof(contentHash));
            // The initial buffer size grows by 16 bytes per dependency, the size of one Guid.
            var writer=new PayloadWriter(256+16*command.Dependencies.Count);
            writer.String(Version); writer.I32(command.SchemaVersion); writer.Guid(command.CommandId.Value); writer.String(command.TypeKey);
            writer.Guid(command.CorrelationId); writer.Guid(command.CausationId);
            writer.I32(command.Dependencies.Count);
            var deps=new Guid[command.Dependencies.Count];
            for(int i=0;i<deps.Length;i++)deps[i]=command.Dependencies[i].Value;
            // Sorting makes dependency lists with the same members in a different order encode
            // identically. The count written before them keeps the field boundaries clear.
            Array.Sort(deps,(a,b)=>a.CompareTo(b));for(int i=0;i<deps.Length;i++)writer.Guid(deps[i]);
            // A null shard value is written as an empty string, so null and empty shards give the
            // same bytes.
            writer.Entity(command.Actor);writer.Entity(command.Target);writer.Region(command.Region);writer.String(command.SourceShard.Value??String.Empty);writer.String(command.TargetShard.Value??String.Empty);
            // The presence flag plus a 0 placeholder keeps "no expected revision" distinct from an
            // expected revision of 0.
            writer.I64(command.Epoch.Value);writer.Bool(command.ExpectedRevision.HasValue);writer.I64(command.ExpectedRevision.HasValue?command.ExpectedRevision.Value.Value:0L);writer.I64(command.SessionSequence);writer.I64(command.IssuedUtcTicks);
            writer.Bytes(contentHash);
            return writer.ToArray();
        }
        public static byte[] Fingerprint(CommandEnvelope command)
        {
            if (command==null) throw new ArgumentNullException(nameof(command));
            using var sha=SHA256.Create();
            var contentHash=sha.ComputeHash(command.Payload??Array.Empty<byte>());
            return sha.ComputeHash(Canonical(command,contentHash));
        }
        /// <summary>
        /// Null arrays or unequal lengths give false before the fixed-time comparison runs.
        /// </summary>
        public static bool SameFingerprint(byte[] a,byte[] b)=>a!=null&&b!=null&&a.Length==b.Length&&CryptographicOperations.FixedTimeEquals(a,b);
    }
}
