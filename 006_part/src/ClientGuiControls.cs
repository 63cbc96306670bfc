using UnityEngine;

/// <summary>
/// Collapses a dense horizontal choice row into equal rows while retaining
/// IMGUI-grid semantics. Callers must pass false while another modal blocks
/// the viewport, otherwise hover would keep stale visual-only state.
/// </summary>
public static class ClientGuiControls
{
    public static int SelectionGrid(int selected, string[] labels, int columns,
        bool pointerInsideViewport)
    {
        // start counts rows; 7 labels in 3 columns give rows of 3, 3 and 1. columns must be at
        // least 1, or this loop never ends.
        for (int start = 0; start * columns < labels.Length; start++)
        {
            GUILayout.BeginHorizontal();
            for (int column = 0; column < columns; column++)
            {
                int index = start * columns + column;
                if (index >= labels.Length) break;
                // Each button gets its own style copy, so the edits below never change the shared
                // skin.
                GUIStyle style = new GUIStyle(GUI.skin.button);
                GUIContent content = new GUIContent(labels[index]);
                Rect rect = GUILayoutUtility.GetRect(content, style,
                    GUILayout.ExpandWidth(true));
                bool hovered = pointerInsideViewport && rect.Contains(Event.current.mousePosition);
                // Hover is drawn only while the pointer is really in the viewport; the selected
                // entry always shows onNormal.
                style.normal = index == selected ? style.onNormal
                    : hovered ? style.hover : style.normal;
                // Makes IMGUI's own hover state draw the same as the state chosen above.
                style.hover = style.normal;
                if (GUI.Button(rect, content, style))
                    selected = index;
            }
            GUILayout.EndHorizontal();
        }
        return selected;
    }
}
