using System;
using System.Collections.Generic;
using System.IO;

namespace forever.Goap.Protocol
{
    public enum Gender : byte
    {
        Male,
        Female
    }

    /// <summary>
    /// Stored receipts hold 1 to 5. Pending is the stores' name for Accepted (still running, the
    /// only non-terminal status), and Succeeded is another name for Completed.
    /// </summary>
    public enum CommandStatus : byte
    {
        Accepted = 1,
        Completed = 2,
        Failed = 3,
        Rejected = 4,
        Dropped = 5,
        Pending = Accepted,
        Succeeded = Completed
    }

    /// <summary>
    /// The type byte after a frame's length. ViewUpdate has no message of its own on this wire;
    /// the channel only uses it to shed such frames first.
    /// </summary>
    public enum MessageType : byte
    {
        Hello = 1,
        Welcome,
        Assign,
        Facts,
        Intent,
        Result,
        Metrics,
        Heartbeat,
        ViewUpdate
    }

    public abstract class AgentMessage
    {
        public abstract MessageType Type { get; }
        internal abstract void Write(BinaryWriter w);
    }

    /// <summary>
    /// Roles a planner service may ask for. An empty role list means all of them.
    /// </summary>
    public static class UnitRoles
    {
        public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "strategy", "town", "residents", "independents" };
    }

    /// <summary>
    /// First message of a planner service. The host refuses any ProtocolVersion but its own.
    /// </summary>
    public sealed class HelloMessage : AgentMessage
    {
        public override MessageType Type => MessageType.Hello;
        public int ProtocolVersion = AgentProtocol.Version;
        public string ServiceId = "", CatalogVersion = "";
        public List<string> Roles = new();
        public int Workers;
        internal override void Write(BinaryWriter w)
        {
            w.Write(ProtocolVersion); w.Write(ServiceId); AgentProtocol.WriteStrings(w, Roles);
            w.Write(Workers); w.Write(CatalogVersion);
        }
        internal static HelloMessage Read(BinaryReader r) => new()
        {
            ProtocolVersion = r.ReadInt32(), ServiceId = r.ReadString(), Roles = AgentProtocol.ReadStrings(r),
            Workers = r.ReadInt32(), CatalogVersion = r.ReadString()
        };
    }

    /// <summary>
    /// The host's answer to Hello. A refusal carries its reason, and the host sends nothing more.
    /// </summary>
    public sealed class WelcomeMessage : AgentMessage
    {
        public override MessageType Type => MessageType.Welcome;
        public bool Accepted;
        public string Reason = "", Mode = "", HostId = "", CatalogVersion = "";
        internal override void Write(BinaryWriter w)
        {
            w.Write(Accepted); w.Write(Reason); w.Write(Mode); w.Write(HostId); w.Write(CatalogVersion);
        }
        internal static WelcomeMessage Read(BinaryReader r) => new()
        {
            Accepted = r.ReadBoolean(), Reason = r.ReadString(), Mode = r.ReadString(), HostId = r.ReadString(),
            CatalogVersion = r.ReadString()
        };
    }

    public sealed class UnitLease
    {
        public string Key = "", Role = "";
        public long Epoch;
    }

    /// <summary>
    /// Unit leases granted to and revoked from one planner service. The service applies the
    /// revocations first.
    /// </summary>
    public sealed class AssignMessage : AgentMessage
    {
        public override MessageType Type => MessageType.Assign;
        public List<UnitLease> Granted = new();
        public List<string> Revoked = new();
        internal override void Write(BinaryWriter w)
        {
            w.Write(Granted.Count);
            foreach (var lease in Granted) { w.Write(lease.Key); w.Write(lease.Role); w.Write(lease.Epoch); }
            AgentProtocol.WriteStrings(w, Revoked);
        }
        internal static AssignMessage Read(BinaryReader r)
        {
            var m = new AssignMessage();
            for (int i = 0, n = AgentProtocol.ReadCount(r); i < n; i++)
                m.Granted.Add(new UnitLease { Key = r.ReadString(), Role = r.ReadString(), Epoch = r.ReadInt64() });
            m.Revoked = AgentProtocol.ReadStrings(r);
            return m;
        }
    }
}
