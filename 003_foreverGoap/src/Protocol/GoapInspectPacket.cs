/*
 * Carries the result of an inspect query as resident rows and building rows, and converts it to
 * and from bytes. Serialize always writes version 2. Deserialize accepts 1 or 2 and reads the
 * partner and age fields only for 2, so a version 1 packet leaves them at their ResidentInspect
 * defaults. Four resident booleans travel packed into one flag byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace forever.Goap.Protocol;

public sealed class BuildingInspect
{
    public Guid Id;
    public string WorksiteId = "", Settlement = "", Detail = "";
    public float Progress;
    public bool Completed;
}

/// <summary>Result of a targeted inspect query. Version 2 adds partner and
/// age fields; version 1 packets remain readable.</summary>
public sealed class GoapInspectPacket
{
    public List<ResidentInspect> Residents = new();
    public List<BuildingInspect> Buildings = new();

    public byte[] Serialize()
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            // Because this is always version 2, the partner and age fields are always written
            // after the flag byte.
            w.Write((byte)2);
            w.Write(Residents.Count);
            foreach (var r in Residents)
            {
                AgentProtocol.WriteGuid(w, r.Id);
                w.Write(r.Name); w.Write(r.Settlement); w.Write(r.JobId);
                w.Write(r.Activity); w.Write(r.Goal); w.Write(r.Task);
                w.Write(r.StepProgress); w.Write(r.Hunger); w.Write(r.Energy); w.Write(r.Carry);
                // The flag bits are Sleeping 1, IsChild 2, HasHome 4 and HasPartner 8; a sleeping
                // child with a home packs to 1|2|4 = 7, and Deserialize unpacks the same masks.
                w.Write((byte)((r.Sleeping ? 1 : 0) | (r.IsChild ? 2 : 0) |
                    (r.HasHome ? 4 : 0) | (r.HasPartner ? 8 : 0)));
                AgentProtocol.WriteGuid(w, r.PartnerId); w.Write(r.PartnerName);
                w.Write(r.AgeDays); w.Write(r.EquivalentAgeYears);
            }
            w.Write(Buildings.Count);
            foreach (var b in Buildings)
            {
                AgentProtocol.WriteGuid(w, b.Id); w.Write(b.WorksiteId); w.Write(b.Settlement);
                w.Write(b.Progress); w.Write(b.Completed); w.Write(b.Detail);
            }
        }
        return ms.ToArray();
    }

    public static GoapInspectPacket Deserialize(byte[] data)
    {
        using var ms = new MemoryStream(data, writable: false);
        using var r = new BinaryReader(ms, Encoding.UTF8);
        byte version = r.ReadByte();
        // Only layouts 1 and 2 are known, and any other version throws before any row is read.
        if (version != 1 && version != 2) throw new InvalidDataException($"Unsupported inspect version {version}.");
        var p = new GoapInspectPacket();
        int n = AgentProtocol.ReadCount(r);
        for (int i = 0; i < n; i++)
        {
            var e = new ResidentInspect
            {
                Id = AgentProtocol.ReadGuid(r), Name = r.ReadString(), Settlement = r.ReadString(), JobId = r.ReadString(),
                Activity = r.ReadString(), Goal = r.ReadString(), Task = r.ReadString(), StepProgress = r.ReadSingle(),
                Hunger = r.ReadSingle(), Energy = r.ReadSingle(), Carry = r.ReadString()
            };
            byte flags = r.ReadByte();
            e.Sleeping = (flags & 1) != 0; e.IsChild = (flags & 2) != 0;
            e.HasHome = (flags & 4) != 0; e.HasPartner = (flags & 8) != 0;
            // Version 1 rows end at the flag byte, so PartnerId stays the empty Guid, PartnerName
            // stays empty and both ages stay -1.
            if (version >= 2)
            {
                e.PartnerId = AgentProtocol.ReadGuid(r); e.PartnerName = r.ReadString();
                e.AgeDays = r.ReadSingle(); e.EquivalentAgeYears = r.ReadSingle();
            }
            p.Residents.Add(e);
        }
        // Buildings follow the residents with their own count, and their layout is the same in
        // both versions.
        int count = AgentProtocol.ReadCount(r);
        for (int i = 0; i < count; i++) p.Buildings.Add(new BuildingInspect
        {
            Id = AgentProtocol.ReadGuid(r), WorksiteId = r.ReadString(), Settlement = r.ReadString(),
            Progress = r.ReadSingle(), Completed = r.ReadBoolean(), Detail = r.ReadString()
        });
        return p;
    }
}
