// Stand-in for UnityEngine's UI: RectTransform layout rectangles, Canvas, and UnityEngine.UI's graphics, buttons, scroll views and layout groups, holding their data and drawing nothing.
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    /// <summary>A rectangle placed by anchors in its parent's rectangle; a root's parent rectangle is empty.</summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1,
        }

        private static readonly Vector2 Middle = new(0.5f, 0.5f);
        private Vector2 pivot = Middle;

        internal RectTransform()
        {
        }

        public Vector2 anchorMin { get; set; } = Middle;
        public Vector2 anchorMax { get; set; } = Middle;
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        private Vector2 ParentSize => parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;

        /// <summary>The rectangle in its own space, the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = ParentSize;
                float w = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        /// <summary>The lower left corner's offset from the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Scale(change, Vector2.one - pivot);
            }
        }

        /// <summary>The upper right corner's offset from the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Scale(change, pivot);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);

        /// <summary>Sizes the rectangle along one axis, the anchors kept.</summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = ParentSize;
            var delta = sizeDelta;
            if (axis == Axis.Horizontal)
            {
                delta.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            }
            else
            {
                delta.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
            }

            sizeDelta = delta;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        internal override bool NeedsRectTransform => true;
    }
}

namespace UnityEngine.Events
{
    /// <summary>A callback a UnityEvent holds; made from a managed delegate, as the interop allows.</summary>
    public sealed class UnityAction : Il2CppSystem.Object
    {
        private readonly Action action;

        private UnityAction(Action action)
        {
            this.action = action;
        }

        public void Invoke() => action();

        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
    }

    public class UnityEvent : Il2CppSystem.Object
    {
        private readonly List<UnityAction> listeners = new();

        public void AddListener(UnityAction call) => listeners.Add(call);

        /// <summary>Calls every listener in the order they were added.</summary>
        public void Invoke()
        {
            foreach (var listener in listeners.ToList())
            {
                listener.Invoke();
            }
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;

        internal override bool NeedsRectTransform => true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;

        internal override bool NeedsRectTransform => true;
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; set; } = new();

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    /// <summary>Holds its view and scroll position; moves nothing by itself.</summary>
    public class ScrollRect : Behaviour
    {
        private float vertical = 1f;

        public RectTransform viewport { get; set; }
        public float scrollSensitivity { get; set; } = 1f;

        /// <summary>0 at the bottom, 1 at the top.</summary>
        public float verticalNormalizedPosition
        {
            get => vertical;
            set => vertical = Mathf.Clamp01(value);
        }

        internal override bool NeedsRectTransform => true;
    }

    public abstract class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }

        internal override bool NeedsRectTransform => true;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }

        internal override bool NeedsRectTransform => true;
    }

    public static class LayoutRebuilder
    {
        /// <summary>Asks for the layout to be rebuilt; the stand-in lays nothing out, so there is nothing to redo.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }
}
