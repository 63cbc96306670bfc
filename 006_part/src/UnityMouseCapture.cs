/*
 * Escape switches between a locked, hidden cursor and a free, visible one, but not while
 * SimpleChatHandler reports typing. The cursor starts released.
 */
using UnityEngine;
using static ClientInputFocus;

public class UnityMouseCapture : MonoBehaviour
{
    bool isMouseCaptured = false;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !SimpleChatHandler.IsTyping) ToggleMouseCapture();
    }

    void ToggleMouseCapture()
    {
        isMouseCaptured = !isMouseCaptured;
        Cursor.lockState = isMouseCaptured ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !isMouseCaptured;
    }
}
