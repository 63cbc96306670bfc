// SKELETON
using System.Collections.Generic;

public static class SettlementPanel
{
    public static void AddActions(TargetingOverlay.Focus focus, List<string> actions) { }
    public static string AutomationRequestId(string key) => "";
    public static bool IsExplicitOnly(string action) => false;
    public static void Observe(string message) { }
    public static bool TryExecute(TargetingOverlay.Focus focus, string action) => false;
}
