/*
 * A resident row for an inspect result. StepProgress and both age fields default to -1, and a
 * version 1 packet leaves the age fields at that value.
 */
using System;

namespace forever.Goap.Protocol;

public sealed class ResidentInspect
{
    public Guid Id;
    public string Name = "", Settlement = "", JobId = "", Activity = "", Goal = "", Task = "";
    public float StepProgress = -1f, Hunger, Energy;
    public bool Sleeping, IsChild, HasHome, HasPartner;
    public string Carry = "";
    public Guid PartnerId;
    public string PartnerName = "";
    public float AgeDays = -1f, EquivalentAgeYears = -1f;
}
