/*
 * Holds one job's id, display name, covered job ids, render scale, packed colour and a
 * construction flag.
 */
using System.Collections.Generic;

namespace forever.Goap.Agents
{
    public sealed class JobDef
    {
        public string Id = "";
        public string DisplayName = "";
        public List<string> CoversJobs = new List<string>();
        public double ScaleX = 0.22;
        public double ScaleY = 0.40;
        public double ScaleZ = 0.22;
        public uint ColorRgba = 0xFFFFFFFFu;
        public bool CanConstruct;
    }
}
