// Stand-in for the Unity engine (UnityEngine.UI and the canvas types of UnityEngine): plain controls that let the
// project's code run; no rendering and no layout pass (layout components only hold their settings); not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Sprite : Object { }
    public class Material : Object { }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingLayerID, sortingOrder;
        public bool overrideSorting;
        // The topmost canvas up the parents.
        public Canvas rootCanvas => transform.parent?.GetComponentInParent<Canvas>(true)?.rootCanvas ?? this;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : BaseRaycaster { }

    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Color m_Color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public RectTransform rectTransform => transform as RectTransform;
        // No tween: the colour is set at once.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) =>
            color = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, color.a);
    }
    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool fillCenter = true;
        public float pixelsPerUnitMultiplier = 1f;
    }
    public class RectMask2D : UIBehaviour { }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f), pressedColor = new Color(.78f, .78f, .78f),
            selectedColor = new Color(.96f, .96f, .96f), disabledColor = new Color(.78f, .78f, .78f, .5f), colorMultiplier = 1f, fadeDuration = .1f
        };
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    // No colour transitions are played; the state is kept for the controls that read it.
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable = true;
        /// <summary>
        /// Unlike Unity's Selectable, which takes move input and selects the neighbour its
        /// navigation names, this stub has no OnMove, so the navigation is stored but never
        /// followed.
        /// </summary>
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic;
        [NonSerialized] protected bool isPointerInside, isPointerDown, hasSelection;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        // Interactable, and no enabled CanvasGroup up the parents turns interaction off.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t is not null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>().Where(g => g.enabled))
                {
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
        }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) isPointerDown = false; }
        public virtual void OnPointerEnter(PointerEventData eventData) => isPointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => isPointerInside = false;
        public virtual void OnSelect(BaseEventData eventData) => hasSelection = true;
        public virtual void OnDeselect(BaseEventData eventData) => hasSelection = false;
        protected override void OnDisable() => isPointerInside = isPointerDown = hasSelection = false;
    }

    /// <summary>
    /// Unlike Unity's Button, this stub has no OnSubmit, so a submit input on the selected button
    /// does not raise onClick; only a left click on an active, interactable button does.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        /// <summary>
        /// When isOn changes, the stub never shows or hides this graphic; Unity's Toggle fades the
        /// graphic's alpha to 1 or 0 to match.
        /// </summary>
        public Graphic graphic;
        [SerializeField] ToggleGroup m_Group;
        [SerializeField] bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public ToggleGroup group
        {
            get => m_Group;
            set { m_Group?.toggles.Remove(this); m_Group = value; if (IsActive()) OnEnable(); }
        }
        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        // In an active group, turning one on turns the others off, and the last one stays on unless allowSwitchOff.
        void Set(bool value, bool send)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group && m_Group.isActiveAndEnabled && IsActive() && (m_IsOn || (!m_Group.allowSwitchOff && !m_Group.toggles.Any(t => t.m_IsOn))))
            {
                m_IsOn = true;
                foreach (var t in m_Group.toggles.ToList()) if (t != this) t.Set(false, send);
            }
            if (send) onValueChanged.Invoke(m_IsOn);
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) isOn = !isOn;
        }
        protected override void OnEnable() { if (m_Group && !m_Group.toggles.Contains(this)) m_Group.toggles.Add(this); }
        protected override void OnDisable() { base.OnDisable(); m_Group?.toggles.Remove(this); }
    }

    /// <summary>
    /// Unity's ToggleGroup, on start, turns one toggle on when none is on and switching off is not
    /// allowed, and turns extras off when several are on. This stub does neither and only holds the
    /// list its toggles keep.
    /// </summary>
    public class ToggleGroup : UIBehaviour
    {
        public bool allowSwitchOff;
        [NonSerialized] internal readonly List<Toggle> toggles = new List<Toggle>();
    }

    /// <summary>
    /// Unlike Unity's Slider, this stub never moves fillRect or handleRect to show the value and
    /// takes no pointer or move input. The value changes only through value, the range setters or
    /// SetValueWithoutNotify.
    /// </summary>
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        public RectTransform fillRect, handleRect;
        public Direction direction;
        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] bool m_WholeNumbers;
        public SliderEvent onValueChanged = new SliderEvent();

        // Changing the range or wholeNumbers re-clamps the value (and notifies if it changes).
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public float value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool send)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            if (send) onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }
        public RectTransform handleRect;
        public Direction direction;
        [SerializeField] float m_Value, m_Size = .2f;
        public ScrollEvent onValueChanged = new ScrollEvent();

        public float value { get => m_Value; set => Set(value, true); }
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool send)
        {
            float old = m_Value;
            m_Value = Mathf.Clamp01(input);
            if (old != m_Value && send) onValueChanged.Invoke(m_Value);
        }
        /// <summary>
        /// Unlike Unity's Scrollbar, a press on the bar outside the handle does not page the value
        /// toward the pointer; the override only passes the press to Selectable.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData) => base.OnPointerDown(eventData);
        public override void OnPointerUp(PointerEventData eventData) => base.OnPointerUp(eventData);
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        // Moves the value by the pointer's travel along the bar, relative to the length the handle can move.
        public virtual void OnDrag(PointerEventData eventData)
        {
            // Unity's Scrollbar places the value from the pointer's position in the bar, offset by
            // where the handle was grabbed. This stub adds up drag deltas instead, so the handle
            // can drift from the pointer, and handleRect is never moved.
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            bool vertical = direction >= Direction.BottomToTop;
            var r = ((RectTransform)transform).rect;
            float travel = (vertical ? r.height : r.width) * (1 - m_Size);
            float d = travel > 0 ? (vertical ? eventData.delta.y : eventData.delta.x) / travel : 0;
            value = m_Value + (direction == Direction.RightToLeft || direction == Direction.TopToBottom ? -d : d);
        }
    }

    // Vertical scrolling only: the content moves within the viewport; the bar follows in LateUpdate.
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content, viewport;
        /// <summary>
        /// horizontal and inertia are stored but not read, and the content cannot be dragged with
        /// the pointer as in Unity's ScrollRect; it moves only by scroll input or the bar.
        /// </summary>
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility;
        [SerializeField] Scrollbar m_VerticalScrollbar;

        // The setter adds the ScrollRect's own listener to the bar (and takes it off the old one).
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set { OnDisable(); m_VerticalScrollbar = value; OnEnable(); } }
        protected override void OnEnable() { OnDisable(); m_VerticalScrollbar?.onValueChanged.AddListener(SetVerticalNormalizedPosition); }
        protected override void OnDisable() => m_VerticalScrollbar?.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);

        RectTransform View => viewport ? viewport : (RectTransform)transform;
        // The content's and the view's bounds, both in the view's space.
        (Rect content, Rect view) Bounds()
        {
            var c = new Vector3[4];
            content.GetWorldCorners(c);
            Vector3 a = View.InverseTransformPoint(c[0]), b = View.InverseTransformPoint(c[2]);
            return (new Rect(a.x, a.y, b.x - a.x, b.y - a.y), View.rect);
        }
        public float verticalNormalizedPosition
        {
            get
            {
                if (!content) return 0;
                var (c, v) = Bounds();
                return c.height <= v.height ? (v.yMin > c.yMin + .001f ? 1 : 0) : (v.yMin - c.yMin) / (c.height - v.height);
            }
            set => SetVerticalNormalizedPosition(value);
        }
        void SetVerticalNormalizedPosition(float value)
        {
            if (!content) return;
            var (c, v) = Bounds();
            Move(v.yMin - value * (c.height - v.height) - c.yMin);
        }
        void Move(float viewDelta) => content.anchoredPosition += new Vector2(0, viewDelta * View.lossyScale.y / content.parent.lossyScale.y);
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || !content || !vertical) return;
            float dy = -data.scrollDelta.y * scrollSensitivity;
            var (c, v) = Bounds();
            // Only Clamped keeps the content inside the view. With Elastic, the content stays
            // wherever scrolling leaves it, where Unity's ScrollRect would spring it back in
            // LateUpdate.
            if (movementType == MovementType.Clamped)
            {
                if (c.height <= v.height || c.yMax + dy < v.yMax) dy = v.yMax - c.yMax;
                else if (c.yMin + dy > v.yMin) dy = v.yMin - c.yMin;
            }
            Move(dy);
        }
        protected virtual void LateUpdate()
        {
            if (!m_VerticalScrollbar || !content) return;
            var (c, v) = Bounds();
            m_VerticalScrollbar.size = c.height > 0 ? v.height / c.height : 1;
            m_VerticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
            bool shown = c.height > v.height + .01f;
            // AutoHideAndExpandViewport only hides the bar here; Unity's ScrollRect would also
            // enlarge the viewport into the space the bar frees.
            if (verticalScrollbarVisibility != ScrollbarVisibility.Permanent && m_VerticalScrollbar.gameObject.activeSelf != shown)
                m_VerticalScrollbar.gameObject.SetActive(shown);
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1;
    }
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth = true, childControlHeight = true;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }
}
