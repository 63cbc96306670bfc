/*
 * Holds a read-only snapshot of mode, elapsed time, time scale and host metrics, plus rows for
 * services, settlements and agents, and turns it into bytes and back. Serialize writes a version
 * byte of 1, then the header, then each list as an Int32 count followed by its rows with fields in
 * a fixed order. Deserialize reads the same sequence, so a field added on one side must be added
 * at the same spot on the other, or every later value shifts. Metric dictionaries on both sides go
 * through the paired WriteMetrics and ReadMetrics helpers.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace forever.Goap.Protocol;

public sealed class ServiceStatus
{
    public string ServiceId = "", Roles = "";
    public bool Connected;
    public int Units;
    public double LastSeenSeconds;
    public Dictionary<string, double> Metrics = new();
}

public sealed class SettlementStatus
{
    public string Name = "", StrategyId = "", Owner = "", Stock = "", Goal = "", Needs = "";
    public int Residents, Buildings, UnderConstruction;
}

public sealed class AgentStatus
{
    public string Name = "", Settlement = "", JobId = "", Activity = "", Goal = "", Carry = "", Owner = "";
    public float Hunger, Energy;
}

/// <summary>Read-only operational dashboard snapshot.</summary>
public sealed class GoapDashboardPacket
{
    public string Mode = "";
    public double ElapsedHours;
    public double TimeScale;
    public Dictionary<string, double> HostMetrics = new();
    public List<ServiceStatus> Services = new();
    public List<SettlementStatus> Settlements = new();
    public List<AgentStatus> Agents = new();

    public byte[] Serialize()
    {
        using var ms = new MemoryStream();
        // The writer is disposed at the end of this block, which flushes what it wrote into ms
        // before ToArray; leaveOpen keeps ms open for the outer using to dispose.
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            // This is the layout version; Deserialize refuses any other value.
            w.Write((byte)1);
            w.Write(Mode); w.Write(ElapsedHours); w.Write(TimeScale); WriteMetrics(w, HostMetrics);
            w.Write(Services.Count);
            foreach (var s in Services)
            {
                w.Write(s.ServiceId); w.Write(s.Roles); w.Write(s.Connected);
                w.Write(s.Units); w.Write(s.LastSeenSeconds); WriteMetrics(w, s.Metrics);
            }
            w.Write(Settlements.Count);
            foreach (var s in Settlements)
            {
                w.Write(s.Name); w.Write(s.StrategyId); w.Write(s.Owner);
                w.Write(s.Residents); w.Write(s.Buildings); w.Write(s.UnderConstruction);
                w.Write(s.Stock); w.Write(s.Goal); w.Write(s.Needs);
            }
            w.Write(Agents.Count);
            foreach (var a in Agents)
            {
                w.Write(a.Name); w.Write(a.Settlement); w.Write(a.JobId); w.Write(a.Activity);
                // Hunger and Energy are floats, so they are written as four-byte singles and must
                // be read back with ReadSingle, not ReadDouble.
                w.Write(a.Goal); w.Write(a.Hunger); w.Write(a.Energy); w.Write(a.Carry); w.Write(a.Owner);
            }
        }
        return ms.ToArray();
    }

    public static GoapDashboardPacket Deserialize(byte[] data)
    {
        using var ms = new MemoryStream(data, writable: false);
        using var r = new BinaryReader(ms, Encoding.UTF8);
        byte version = r.ReadByte();
        if (version != 1) throw new InvalidDataException($"Unsupported dashboard version {version}.");
        var p = new GoapDashboardPacket
        { Mode = r.ReadString(), ElapsedHours = r.ReadDouble(), TimeScale = r.ReadDouble(), HostMetrics = ReadMetrics(r) };
        // Counts are read through AgentProtocol.ReadCount rather than ReadInt32, and each row's
        // initializer reads its fields in the same order Serialize wrote them.
        int serviceCount = AgentProtocol.ReadCount(r);
        for (int i = 0; i < serviceCount; i++)
            p.Services.Add(new ServiceStatus { ServiceId = r.ReadString(), Roles = r.ReadString(), Connected = r.ReadBoolean(), Units = r.ReadInt32(), LastSeenSeconds = r.ReadDouble(), Metrics = ReadMetrics(r) });
        int settlementCount = AgentProtocol.ReadCount(r);
        for (int i = 0; i < settlementCount; i++)
            p.Settlements.Add(new SettlementStatus { Name = r.ReadString(), StrategyId = r.ReadString(), Owner = r.ReadString(), Residents = r.ReadInt32(), Buildings = r.ReadInt32(), UnderConstruction = r.ReadInt32(), Stock = r.ReadString(), Goal = r.ReadString(), Needs = r.ReadString() });
        int agentCount = AgentProtocol.ReadCount(r);
        for (int i = 0; i < agentCount; i++)
            p.Agents.Add(new AgentStatus { Name = r.ReadString(), Settlement = r.ReadString(), JobId = r.ReadString(), Activity = r.ReadString(), Goal = r.ReadString(), Hunger = r.ReadSingle(), Energy = r.ReadSingle(), Carry = r.ReadString(), Owner = r.ReadString() });
        return p;
    }

    /// <summary>
    /// Writes the entry count as an Int32, then key and value per entry in the dictionary's
    /// enumeration order; an empty dictionary costs four bytes.
    /// </summary>
    private static void WriteMetrics(BinaryWriter w, Dictionary<string, double> values)
    {
        w.Write(values.Count);
        foreach (var kv in values) { w.Write(kv.Key); w.Write(kv.Value); }
    }

    private static Dictionary<string, double> ReadMetrics(BinaryReader r)
    {
        int count = AgentProtocol.ReadCount(r);
        var result = new Dictionary<string, double>();
        // Assigning through the indexer means a repeated key overwrites the earlier value instead
        // of throwing.
        for (int i = 0; i < count; i++) result[r.ReadString()] = r.ReadDouble();
        return result;
    }
}
