// SKELETON
using UnityEngine;

public class ClientPerfMonitor : MonoBehaviour
{
    public static int KpiSent { get; private set; }
}
