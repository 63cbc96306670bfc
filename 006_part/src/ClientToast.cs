// SKELETON
using UnityEngine;

public class ClientToast : MonoBehaviour
{
    public static void Show(string text) { }
}
