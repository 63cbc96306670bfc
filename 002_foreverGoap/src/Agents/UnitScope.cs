using System;

namespace forever.Goap.Agents
{
    /// <summary>
    /// The bounded subtree one (Country, Role) leader is accountable for (spec §11)
    /// plus the exact character identifiers allowed from its retained pre-existing
    /// narrow interface (spec §18.3). Identifier scope is distinct from settlement
    /// scope; both derive only from server ownership and role assignment.
    /// </summary>
    public sealed class UnitScope
    {
        public long Epoch;
        public bool AllSettlements;
        public string Key = "";
        public string Role = "";
        /// <summary>
        /// Both are sets, so adding an id twice leaves one entry.
        /// </summary>
        public System.Collections.Generic.HashSet<Guid> SettlementIds = new System.Collections.Generic.HashSet<Guid>();
        public System.Collections.Generic.HashSet<Guid> ActorIds = new System.Collections.Generic.HashSet<Guid>();
    }
}
