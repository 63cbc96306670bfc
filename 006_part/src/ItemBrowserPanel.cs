// SKELETON
using forever.Networking.Equipment;
using UnityEngine;

public class ItemBrowserPanel : MonoBehaviour
{
    public static bool IsOpen { get; private set; }
    public static bool CanOpen => false;
    public static bool HasPendingRequest => false;
    public static string DiagnosticSnapshot => "";
    public static void Open() { }
    public static void ClosePanel() { }
    public static bool Receive(byte[] payload) => false;
    public static bool ReceiveEquipment(EquipmentResponse response) => false;
    public static bool RunProbe(string[] arguments, out string reason) { reason = ""; return false; }
}
