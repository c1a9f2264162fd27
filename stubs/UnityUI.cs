// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro), not the
// packages themselves: plain components that hold what the plug-in sets. A button's click runs
// its listeners; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var call in _calls.ToArray()) { call(); } }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color;
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
        public float colorMultiplier;
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }

        public Mode mode;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors;
        public Navigation navigation;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform viewport, content;
        public bool horizontal, vertical, inertia;
        public MovementType movementType;
        public float scrollSensitivity;
    }

    public class RectMask2D : Behaviour { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Left, Right }

    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        /// <summary>
        /// This is a plain field, so setting it fires no onValueChanged. TextMeshPro's setter does
        /// fire it.
        /// </summary>
        public string text = "";
    }
}
