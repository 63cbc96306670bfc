/*
 * Turns a GoapDashboardPacket into the dashboard's plain multi-line text. A status line comes
 * first, then headed sections for host statistics, services, settlements and agents. Each section
 * writes one line per entry from the packet, or a single "none" line when its list is empty. Every
 * label goes through L, which prefixes "goap_dashboard." to the key before the UI localization
 * lookup.
 */
using System.Linq;
using System.Text;
using forever.Goap.Protocol;

/// <summary>The dashboard's text: the host statistics of HostKeys, then services, settlements and residents.</summary>
public partial class GoapDashboardPanel
{
    private static string Describe(GoapDashboardPacket packet)
    {
        var sb = new StringBuilder(2048);
        // The first line holds the mode, the elapsed hours and the time scale, separated by " · ".
        sb.Append(L("mode")).Append(": ").Append(packet.Mode)
            .Append(" · ").Append(L("hours")).Append(": ").Append(F(packet.ElapsedHours))
            .Append(" · ").Append(L("time_scale")).Append(": ").Append(F(packet.TimeScale)).Append('\n');

        // For host statistics, a key with no localized label falls back to the raw key through the
        // "?? key" in the loop below.
        Heading(sb, "host");
        // Only the listed statistics, in the table's order; a key the host did not send is left out.
        foreach (string key in HostKeys)
            if (packet.HostMetrics.TryGetValue(key, out double value))
                sb.Append(Localization.Lookup("ui", "goap_dashboard." + key) ?? key).Append(": ").Append(F(value)).Append('\n');

        Heading(sb, "services");
        // When the list is empty, only the "none" line is written and the loop below adds nothing.
        if (packet.Services.Count == 0) sb.Append(L("none")).Append('\n');
        foreach (ServiceStatus service in packet.Services)
        {
            // Status is chosen by the Connected flag, and the last-seen value is printed with an "
            // s" suffix.
            sb.Append(service.ServiceId).Append(" [").Append(service.Roles).Append("] ")
                .Append(L(service.Connected ? "connected" : "disconnected"))
                .Append(" · ").Append(L("units")).Append(' ').Append(service.Units)
                .Append(" · ").Append(L("last_seen")).Append(' ').Append(F(service.LastSeenSeconds)).Append(" s\n");
            // One line of the service's own metrics, sorted by name; wrapping is off, so it scrolls.
            if (service.Metrics.Count > 0)
                sb.Append("  ").Append(string.Join("  ", service.Metrics.OrderBy(m => m.Key, System.StringComparer.Ordinal)
                    .Select(m => m.Key + "=" + F(m.Value)))).Append('\n');
        }

        Heading(sb, "settlements");
        if (packet.Settlements.Count == 0) sb.Append(L("none")).Append('\n');
        foreach (SettlementStatus settlement in packet.Settlements)
        {
            // The count in "(+n)" is UnderConstruction, printed after Buildings and not added to
            // it.
            sb.Append(settlement.Name).Append(" (").Append(settlement.StrategyId).Append(", ").Append(L("owner")).Append(' ')
                .Append(settlement.Owner).Append("): ").Append(L("residents")).Append(' ').Append(settlement.Residents)
                .Append(" · ").Append(L("buildings")).Append(' ').Append(settlement.Buildings)
                .Append(" (+").Append(settlement.UnderConstruction).Append(")\n");
            // These three detail lines come in a fixed order, and each one is skipped when its
            // text is empty.
            Detail(sb, "stock", settlement.Stock);
            Detail(sb, "goal", settlement.Goal);
            Detail(sb, "needs", settlement.Needs);
        }

        Heading(sb, "agents");
        if (packet.Agents.Count == 0) sb.Append(L("none")).Append('\n');
        // Hunger and energy are scaled by 100 and rounded before formatting, so 0.734 prints as
        // 73%. The carry part is left out entirely when Carry is empty, and an agent with no JobId
        // shows the "no_job" label.
        foreach (AgentStatus agent in packet.Agents)
            sb.Append(agent.Name).Append(" (").Append(agent.Settlement).Append("): ")
                .Append(string.IsNullOrEmpty(agent.JobId) ? L("no_job") : Localization.Job(agent.JobId))
                .Append(" · ").Append(Localization.Activity(agent.Activity))
                .Append(" · ").Append(L("goal")).Append(' ').Append(agent.Goal)
                .Append(" · ").Append(L("hunger")).Append(' ').Append(F(System.Math.Round(agent.Hunger * 100.0))).Append('%')
                .Append(" · ").Append(L("energy")).Append(' ').Append(F(System.Math.Round(agent.Energy * 100.0))).Append('%')
                .Append(string.IsNullOrEmpty(agent.Carry) ? "" : " · " + L("carry") + " " + agent.Carry)
                .Append(" · ").Append(L("owner")).Append(' ').Append(agent.Owner).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// A section heading is the localized key between em dashes on its own line.
    /// </summary>
    private static void Heading(StringBuilder sb, string key) => sb.Append("— ").Append(L(key)).Append(" —\n");

    /// <summary>An indented settlement line, left out when the host sent no text for it.</summary>
    private static void Detail(StringBuilder sb, string key, string value)
    {
        if (!string.IsNullOrEmpty(value)) sb.Append("  ").Append(L(key)).Append(": ").Append(value).Append('\n');
    }

    /// <summary>
    /// Every dashboard label key lives under the "goap_dashboard." prefix of the UI table.
    /// </summary>
    private static string L(string key) => Localization.Ui("goap_dashboard." + key);
}
