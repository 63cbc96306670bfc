/*
 * Captures F1 to F15 from IMGUI KeyDown and KeyUp events and hands each press to gameplay code
 * through GetKeyDown. A persistent host is created before the first scene loads. Its OnGUI records
 * each F-row event in a shared static router by key index and frame number, then marks the event
 * used. GetKeyDown answers F-row queries by consuming from that router and passes any other key to
 * Input.GetKeyDown. The router is reset at bootstrap and whenever the application loses focus.
 */
using UnityEngine;

/// <summary>
/// Routes F-row presses without trusting the frame's ordinary KeyDown flag.
/// IMGUI text inputs can consume that flag first.
/// </summary>
[DefaultExecutionOrder(-32000)]
public sealed class ClientFunctionKeys : MonoBehaviour
{
    private static readonly forever.RuntimeSupport.FunctionKeyPressRouter presses
        = new forever.RuntimeSupport.FunctionKeyPressRouter();
    /// <summary>
    /// Logging is enabled only when the process was started with -functionKeyDiagnostics.
    /// </summary>
    private static readonly bool diagnostics = System.Array.IndexOf(
        System.Environment.GetCommandLineArgs(), "-functionKeyDiagnostics") >= 0;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        presses.Reset();
        GameObject host = new GameObject(nameof(ClientFunctionKeys));
        DontDestroyOnLoad(host);
        host.AddComponent<ClientFunctionKeys>();
    }

    /// <summary>Replacement for KeyBindings.GetKeyDown in client UI handlers.</summary>
    public static bool GetKeyDown(KeyCode key)
    {
        if (key < KeyCode.F1 || key > KeyCode.F15)
            return Input.GetKeyDown(key);
        // The key index is the offset from F1, so F1 is 0 and F15 is 14.
        bool pressed = presses.Consume(key - KeyCode.F1, Time.frameCount);
        if (pressed && diagnostics)
            Debug.Log("[FunctionKeys] dispatched=" + key + ";frame=" + Time.frameCount);
        return pressed;
    }

    private void OnGUI()
    {
        GUI.depth = int.MinValue;
        Event current = Event.current;
        if (current.type != EventType.KeyDown && current.type != EventType.KeyUp)
            return;

        KeyCode key = current.keyCode;
        if (key < KeyCode.F1 || key > KeyCode.F15)
            return;

        bool pressedEvent = current.type == EventType.KeyDown;
        if (pressedEvent && diagnostics)
            Debug.Log("[FunctionKeys] gui=" + key + ";frame=" + Time.frameCount
                + ";legacyDown=" + Input.GetKeyDown(key)
                + ";legacyHeld=" + Input.GetKey(key)
                + ";chat=" + SimpleChatHandler.IsTyping
                + ";keyboardControl=" + GUIUtility.keyboardControl);
        presses.Observe(key - KeyCode.F1, pressedEvent, Time.frameCount);

        // Always consume an F-row event.
        current.Use();
    }

    private void OnApplicationFocus(bool focused)
    {
        if (!focused) presses.Reset();
    }
}
