using System.Text;
using forever.Goap.Protocol;

public partial class GoapDashboardPanel
{
    /// <summary>
    /// The panel's text: mode, world hours and time scale; the host metrics of HostKeys that the
    /// packet carries, in that order; then one line per planner service, settlement and resident.
    /// Metric names stay the host's keys, since they are what the server log prints.
    /// </summary>
    private static string Describe(GoapDashboardPacket packet)
    {
        var sb = new StringBuilder();
        sb.Append(Localization.Ui("goap_mode")).Append(' ').Append(packet.Mode)
          .Append(" | ").Append(Localization.Ui("goap_hours")).Append(' ').Append(F(packet.ElapsedHours))
          .Append(" | ").Append(Localization.Ui("goap_time_scale")).Append(' ').Append(F(packet.TimeScale)).Append('\n');
        int shown = 0;
        foreach (string key in HostKeys)
        {
            if (!packet.HostMetrics.TryGetValue(key, out double value)) continue;
            // Four metrics a line keeps the box narrow enough for small screens.
            sb.Append(shown % 4 == 0 ? "" : " | ").Append(key).Append(' ').Append(F(value));
            if (++shown % 4 == 0) sb.Append('\n');
        }
        if (shown % 4 != 0) sb.Append('\n');
        Heading(sb, "goap_services");
        foreach (ServiceStatus s in packet.Services)
            sb.Append(s.ServiceId).Append(" (").Append(s.Roles).Append(") ")
              .Append(Localization.Ui(s.Connected ? "goap_connected" : "goap_disconnected"))
              .Append(", ").Append(Localization.Ui("goap_units")).Append(' ').Append(s.Units)
              .Append(", ").Append(F(s.LastSeenSeconds)).Append(" s\n");
        Heading(sb, "goap_settlements");
        foreach (SettlementStatus s in packet.Settlements)
        {
            sb.Append(s.Name).Append(" (").Append(s.StrategyId).Append(')');
            if (!string.IsNullOrEmpty(s.Owner)) sb.Append(' ').Append(s.Owner);
            sb.Append(" | ").Append(Localization.Ui("goap_residents")).Append(' ').Append(s.Residents)
              .Append(" | ").Append(Localization.Ui("goap_buildings")).Append(' ').Append(s.Buildings).Append(" (+").Append(s.UnderConstruction).Append(')')
              .Append(" | ").Append(Localization.Ui("goap_stock")).Append(' ').Append(s.Stock);
            if (!string.IsNullOrEmpty(s.Goal)) sb.Append(" | ").Append(Localization.Ui("goal")).Append(": ").Append(s.Goal);
            if (!string.IsNullOrEmpty(s.Needs)) sb.Append(" | ").Append(Localization.Ui("goap_needs")).Append(": ").Append(s.Needs);
            sb.Append('\n');
        }
        Heading(sb, "goap_residents");
        foreach (AgentStatus a in packet.Agents)
        {
            sb.Append(a.Name).Append(" · ").Append(a.Settlement).Append(" · ").Append(Localization.Job(a.JobId))
              .Append(" · ").Append(Localization.Activity(a.Activity));
            if (!string.IsNullOrEmpty(a.Goal)) sb.Append(" · ").Append(a.Goal);
            sb.Append(" · ").Append(Localization.Ui("hunger")).Append(' ').Append(F(a.Hunger * 100.0)).Append("% ")
              .Append(Localization.Ui("energy")).Append(' ').Append(F(a.Energy * 100.0)).Append('%');
            if (!string.IsNullOrEmpty(a.Carry)) sb.Append(" · ").Append(Localization.Ui("carries")).Append(": ").Append(a.Carry);
            sb.Append('\n');
        }
        return sb.ToString().TrimEnd('\n');
    }

    private static void Heading(StringBuilder sb, string key) => sb.Append("— ").Append(Localization.Ui(key)).Append(" —\n");
}
