// Stand-in for the Unity engine: uGUI widgets and UnityEvents. Nothing is drawn; texts, fields and
// toggles hold their state, and the events (Button.onClick, InputField.onEndEdit) call their
// listeners when invoked.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_Listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_Listeners.Add(call);
        public override void RemoveAllListeners() => m_Listeners.Clear();
        public void Invoke() { foreach (var l in m_Listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_Listeners.Add(call);
        public override void RemoveAllListeners() => m_Listeners.Clear();
        public void Invoke(T0 arg0) { foreach (var l in m_Listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour { }
}

namespace UnityEngine
{
    public sealed class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public bool supportRichText { get; set; } = true;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Image : Graphic { }

    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;

        /// <summary>Nothing here reads the selection.</summary>
        public void Select() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public bool isOn { get; set; }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Password }
        public class SubmitEvent : UnityEvent<string> { }

        private string m_Text = "";

        public string text
        {
            get => m_Text;
            set => m_Text = characterLimit > 0 && value != null && value.Length > characterLimit ? value.Substring(0, characterLimit) : value ?? "";
        }

        public Graphic placeholder { get; set; }
        public Text textComponent { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();

        /// <summary>
        /// isFocused can be set here, and nothing in this stub sets it, so it stays false unless a
        /// caller assigns it; in Unity isFocused is read-only and turns true when the field takes
        /// focus.
        /// </summary>
        public bool isFocused { get; set; }
        /// <summary>
        /// Does nothing in this stub; in Unity it activates the field so it takes keyboard input
        /// and becomes focused.
        /// </summary>
        public void ActivateInputField() { }
    }

    public static class DefaultControls
    {
        public struct Resources { }

        /// <summary>A toggle with a background, a checkmark and a "Label" text child.</summary>
        public static GameObject CreateToggle(Resources resources)
        {
            var root = new GameObject("Toggle", typeof(RectTransform), typeof(Toggle));
            var background = new GameObject("Background", typeof(RectTransform), typeof(Image));
            background.transform.SetParent(root.transform, false);
            var checkmark = new GameObject("Checkmark", typeof(RectTransform), typeof(Image));
            checkmark.transform.SetParent(background.transform, false);
            var label = new GameObject("Label", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(root.transform, false);
            label.GetComponent<Text>().text = "Toggle";
            root.GetComponent<Toggle>().isOn = true;
            return root;
        }
    }
}
