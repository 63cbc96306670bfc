// SKELETON
using forever.Goap.Protocol;

public partial class GoapDashboardPanel
{
    private static string Describe(GoapDashboardPacket packet) => "";
}
