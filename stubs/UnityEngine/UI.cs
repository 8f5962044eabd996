// Stand-in for Unity's UI, not Unity: components are plain holders of what the code sets; a
// Button's onClick runs its listeners, a pointer click reaches IPointerClickHandler components, and
// LayoutRebuilder stacks a vertical group's active children by their heights.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke() { foreach (var l in m_listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Text : Graphic
    {
        public Font font;
        public string text = "";
        public int fontSize = 14;
    }

    public class RectMask2D : MonoBehaviour { }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight, preferredHeight, flexibleHeight;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public float spacing;
        public bool childControlHeight, childForceExpandHeight = true;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
    }

    /// <summary>
    /// Unlike Unity's Button, this one is not an IPointerClickHandler, so only onClick.Invoke runs
    /// its listeners, never a pointer click.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction;
        public RectTransform handleRect;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public bool horizontal = true, vertical = true;
        public MovementType movementType;
        public RectTransform viewport, content;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public float verticalScrollbarSpacing, verticalNormalizedPosition;
    }

    public static class LayoutRebuilder
    {
        /// <summary>Stacks the root's active children top-down by their layout heights and the
        /// group's spacing, as the engine's vertical layout does; nothing else is laid out.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            var group = layoutRoot.GetComponent<VerticalLayoutGroup>();
            var y = group == null ? 0f : group.padding.top;
            foreach (Transform t in layoutRoot)
            {
                if (!(t is RectTransform child) || !child.gameObject.activeSelf) continue;
                var le = child.GetComponent<LayoutElement>();
                // Height is the larger of min and preferred; flexibleHeight, childControlHeight
                // and childForceExpandHeight are not read, though Unity's vertical layout uses
                // them.
                var height = le == null ? 0f : System.Math.Max(le.minHeight, le.preferredHeight);
                child.anchoredPosition = new Vector2(child.anchoredPosition.x, -y);
                child.sizeDelta = new Vector2(child.sizeDelta.x, height);
                // The root's own size is never changed, so a ContentSizeFitter on it does nothing
                // here, unlike in Unity.
                y += height + (group == null ? 0f : group.spacing);
            }
        }
    }
}
