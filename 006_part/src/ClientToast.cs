using UnityEngine;

/// <summary>
/// A short message in the upper middle of the screen that fades out (for example the walking speed
/// after it was changed). A new message replaces the shown one.
/// </summary>
public class ClientToast : MonoBehaviour
{
    private const float Seconds = 2.5f;
    private const float FadeSeconds = 0.6f;
    private static string text;
    private static float shownAt;
    private static GUIStyle style;

    public static void Show(string message)
    {
        text = message;
        shownAt = Time.unscaledTime;
    }

    private void OnGUI()
    {
        if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
        float age = Time.unscaledTime - shownAt;
        if (age >= Seconds) { text = null; return; }
        // Fully visible until the last FadeSeconds, then fading to nothing.
        float alpha = Mathf.Clamp01((Seconds - age) / FadeSeconds);
        style ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, normal = { textColor = UiTheme.NeonGreen } };
        var size = style.CalcSize(new GUIContent(text)) + new Vector2(24f, 10f);
        var rect = new Rect((Screen.width - size.x) * 0.5f, Screen.height * 0.2f, size.x, size.y);
        var background = UiTheme.PanelBackground;
        background.a *= alpha;
        UiTheme.DrawPanel(rect, background, false);
        Color old = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.Label(rect, text, style);
        GUI.color = old;
    }
}
