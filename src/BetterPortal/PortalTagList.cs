using System;
using System.Collections.Generic;
using System.Linq;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterPortal
{
    // The floating panel that lists the other distinct destination tags while the tag field of a portal is focused.
    internal static class PortalTagList
    {
        private const int MaxVisibleRows   = 6;
        private const float Padding        = 6f;  // inset of viewport and scrollbar from the panel border
        private const float Gap            = 4f;  // panel bottom edge to the field
        private const float ScreenMargin   = 8f;
        private const int   SortingOrder   = 30_000; // above the portal dialog
        private static readonly List<PortalTagListRow> Rows = new List<PortalTagListRow>();

        private static TextInput _owner;        // the tag field this list was built for (they are per-dialog); null = not built
        private static TextInput _failedOwner;  // this dialog's build is impossible; don't retry every frame
        private static TeleportWorldExtension _listedReceiver; // who the current list's "own tag" filter was computed for
        private static RectTransform _root, _viewport, _content, _scrollbarOverlay;
        private static GameObject _rowPrefab;
        private static float _pitch;            // the texts dialog's row spacing
        private static float _scrollbarWidth;
        private static bool _shown;
        private static string _lastText;        // so the highlight/scroll only run when the field's text actually changed
        private static int _visibleRows;

        public static bool IsShown => _shown && _root && _root.gameObject.activeInHierarchy;

        // Called by the patch after the vanilla UpdateDialog has run, while the tag dialog is the active one.
        public static void Update(TextInput input, TeleportWorldExtension receiver)
        {
            // Rebuilds whenever a different tag field arrives; Unity's null check on _root also
            // forces a rebuild once the old panel has been destroyed with its dialog.
            if (!EnsureBuilt(input))
                return;

            // Hide also clears _listedReceiver, so switching back to mouse rebuilds the list on
            // the next frame.
            if (ZInput.IsGamepadActive())
            {
                Hide();
                return;
            }

            if (_listedReceiver != receiver)
            {
                // The list is (re)built whenever the dialog lands on a receiver other than the one its "own tag" filter
                // was computed for.
                Hide();
                Show(input, receiver);
                // Set after Show, because Show's Hide on an empty list resets it to null;
                // otherwise the empty case would be recomputed every frame.
                _listedReceiver = receiver;
            }

            if (!_shown)
                return;

            string text = input.m_inputField.text;
            // _lastText is null right after Show, so a fresh list always gets its highlight and
            // scroll on the same frame.
            if (text == _lastText)
                return;

            _lastText = text;
            RefreshHighlight();
            ScrollTo(text);
        }

        public static void Hide()
        {
            // Cleared even when nothing is shown, so the next Update recomputes the list.
            _listedReceiver = null;
            if (!_shown)
                return;

            if (_root && _root.gameObject.activeSelf)
                _root.gameObject.SetActive(false);

            _shown = false;
            _lastText = null;
        }

        private static bool EnsureBuilt(TextInput input)
        {
            if (_root && _owner == input)
                return true;
            // The failure is remembered only for this field, so another dialog's field gets a
            // fresh attempt.
            if (_failedOwner == input)
                return false;
            if (!InventoryGui.instance)
                return false;

            TextsDialog dialog = InventoryGui.instance.m_textsDialog;
            GameObject elementPrefab = dialog ? dialog.m_elementPrefab : null;
            // A null dialog leaves elementPrefab null, so IsUsableRowPrefab fails first and dialog
            // is never dereferenced.
            if (!IsUsableRowPrefab(elementPrefab) || !dialog.m_leftScrollbar || !input.m_inputField.image)
            {
                BetterPortal.Logger.Error("Destination tag list disabled: the vanilla UI parts it is built from are missing or do not match what this build of BetterPortal expects. Typing the destination tag and the Insert/Up/Down keys keep working.");
                _failedOwner = input;
                return false;
            }

            _rowPrefab = elementPrefab;
            _pitch = dialog.m_spacing;
            _owner = input;
            Build(input);
            return true;
        }

        private static bool IsUsableRowPrefab(GameObject prefab)
        {
            if (!prefab || !(prefab.transform is RectTransform))
                return false;
            Transform label = Utils.FindChild(prefab.transform, "name", Utils.IterativeSearchType.DepthFirst);
            return label && label.GetComponent<TMP_Text>()
                && Utils.FindChild(prefab.transform, "selected", Utils.IterativeSearchType.DepthFirst);
        }

        private static void Build(TextInput input)
        {
            // The new panel starts hidden with no rows, so all per-list state is reset with it.
            Rows.Clear();
            _shown = false;
            _listedReceiver = null;
            _lastText = null;

            GuiInputField field = input.m_inputField;
            int layer = field.gameObject.layer;
            Canvas rootCanvas = GetRootCanvas(input);

            // Child of the field, placed after its other children.
            RectTransform root = CreateRect("BetterPortal.TagList", field.transform, layer);
            root.SetAsLastSibling();

            // Own canvas so the panel's frame, the rows and the scrollbar render together above the dialog.
            Canvas canvas = root.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = SortingOrder;
            // Same sorting layer as the root canvas, so SortingOrder is compared against the
            // dialog's order.
            canvas.sortingLayerID = rootCanvas.sortingLayerID;
            // Graphics under a nested canvas need that canvas's own raycaster to receive clicks.
            root.gameObject.AddComponent<GraphicRaycaster>();

            // The field's own frame image, resized to the panel below.
            Image frameImage = root.gameObject.AddComponent<Image>();
            Image sourceFrame = field.image;
            frameImage.sprite = sourceFrame.sprite;
            frameImage.type = sourceFrame.type;
            frameImage.fillCenter = sourceFrame.fillCenter;
            frameImage.pixelsPerUnitMultiplier = sourceFrame.pixelsPerUnitMultiplier;
            frameImage.color = sourceFrame.color;
            frameImage.material = sourceFrame.material;

            ScrollRect scroll = root.gameObject.AddComponent<ScrollRect>();
            // Its Tag stays null, so it only swallows presses on the frame and padding; hover and
            // click do nothing.
            root.gameObject.AddComponent<PortalTagListRow>();

            _viewport = CreateRect("Viewport", root, layer);
            _viewport.anchorMin = Vector2.zero;
            _viewport.anchorMax = Vector2.one;
            _viewport.offsetMin = new Vector2(Padding, Padding);
            _viewport.offsetMax = new Vector2(-Padding, -Padding);
            // Clips rows scrolled outside the viewport.
            _viewport.gameObject.AddComponent<RectMask2D>();

            // Pivot (0.5, 1), so the content always starts at the viewport's top edge and only ever needs scrolling down.
            _content = CreateRect("Content", _viewport, layer);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = Vector2.one;
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = Vector2.zero;

            scroll.content = _content;
            scroll.viewport = _viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped; // no rubber band
            scroll.inertia = false;

            // One mouse wheel notch scrolls one row.
            scroll.scrollSensitivity = _pitch * EventSystem.current.currentInputModule.ConvertPointerEventScrollDeltaToTicks(Vector2.up).y;

            Scrollbar sourceScrollbar = InventoryGui.instance.m_textsDialog.m_leftScrollbar;
            // Must be read before the PlaceAtRightEdge calls that use it.
            _scrollbarWidth = ((RectTransform) sourceScrollbar.transform).rect.width;

            // A copy of the text dialog's scrollbar, without navigation, listeners or raycast targets of its own.
            Scrollbar scrollbar = UnityEngine.Object.Instantiate(sourceScrollbar, root);
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
            // Drops listeners copied from the texts dialog. This must come before assigning
            // verticalScrollbar, whose setter adds the ScrollRect's own listener.
            scrollbar.onValueChanged = new Scrollbar.ScrollEvent();
            foreach (Graphic graphic in scrollbar.GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = false;
            PlaceAtRightEdge((RectTransform) scrollbar.transform);
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // A transparent band over the scrollbar forwards presses and drags to it.
            RectTransform overlay = CreateRect("ScrollbarOverlay", root, layer);
            PlaceAtRightEdge(overlay);
            // A clear image still acts as a raycast target for the handle.
            overlay.gameObject.AddComponent<Image>().color = Color.clear;
            overlay.gameObject.AddComponent<PortalTagListScrollbarHandle>().Target = scrollbar;
            _scrollbarOverlay = overlay;

            root.gameObject.SetActive(false);

            // _root is what EnsureBuilt treats as "built", so it is assigned only after
            // construction has finished.
            _root = root;
        }

        private static RectTransform CreateRect(string name, Transform parent, int layer)
        {
            // Same layer as the field, so the field's cameras and raycasters cover it.
            RectTransform rect = (RectTransform) new GameObject(name, typeof(RectTransform)) { layer = layer }.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        // Keeps the scrollbar's vanilla width, stretched along the panel's right edge inside the padding.
        private static void PlaceAtRightEdge(RectTransform rect)
        {
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(-Padding, 0f);
            // With vertical stretch, -2 * Padding leaves Padding at the top and bottom. The
            // anchored x of -Padding with pivot x 1 puts the right edge Padding inside the border.
            rect.sizeDelta = new Vector2(_scrollbarWidth, -Padding * 2f);
        }

        private static Canvas GetRootCanvas(TextInput input)
        {
            return input.m_inputField.GetComponentInParent<Canvas>().rootCanvas;
        }

        private static void Show(TextInput input, TeleportWorldExtension receiver)
        {
            // The portal being edited is never offered as its own destination.
            string ownTag = receiver.GetPortalTag();
            // Empty tags are dropped too.
            List<string> tags = TextInputExtension.GetPortalTags().Where(tag => !string.IsNullOrEmpty(tag) && tag != ownTag).ToList();
            // Any previous rows stay under the hidden panel until the next non-empty Show destroys
            // them.
            if (tags.Count == 0)
            {
                Hide();
                return;
            }

            // Destroy is deferred to the end of the frame, but the rows leave the list at once.
            foreach (PortalTagListRow stale in Rows)
                UnityEngine.Object.Destroy(stale.gameObject);
            Rows.Clear();
            for (int i = 0; i < tags.Count; i++)
                Rows.Add(CreateRow(tags[i], i));

            // Use the row's own width unless it stretches horizontally, then fall back to the field's width.
            RectTransform rowRoot = (RectTransform) Rows[0].transform;
            float rowWidth = Mathf.Approximately(rowRoot.anchorMin.x, rowRoot.anchorMax.x)
                ? rowRoot.rect.width
                : ((RectTransform) input.m_inputField.transform).rect.width;

            // For example, 10 tags at a pitch of 30 give content 300 tall.
            _content.sizeDelta = new Vector2(0f, tags.Count * _pitch);
            // Back to the top for every new list.
            _content.anchoredPosition = Vector2.zero;

            _root.gameObject.SetActive(true);
            _shown = true;
            _lastText = null;

            Layout(input, rowWidth, tags.Count);
        }

        private static PortalTagListRow CreateRow(string tag, int index)
        {
            GameObject row = UnityEngine.Object.Instantiate(_rowPrefab, _content);

            // Every select handler of the prefab is switched off; a colour-tinted Selectable among them is reset to its
            // normal colour and kept for the hover tint.
            Selectable hovered = null;
            // Includes inactive children.
            foreach (Behaviour behaviour in row.GetComponentsInChildren<Behaviour>(true))
                if (behaviour is ISelectHandler)
                {
                    behaviour.enabled = false;
                    if (behaviour is Selectable selectable && selectable && selectable.transition == Selectable.Transition.ColorTint && selectable.targetGraphic)
                    {
                        // A disabled Selectable no longer updates its own tint, so it is snapped
                        // to normal at once (duration 0).
                        selectable.targetGraphic.CrossFadeColor(selectable.colors.normalColor * selectable.colors.colorMultiplier, 0f, true, true);
                        hovered = selectable;
                    }
                }

            PortalTagListRow tagRow = row.AddComponent<PortalTagListRow>();
            tagRow.Tag = tag;
            // IsUsableRowPrefab already required the "selected" and "name" children, so these
            // lookups find them.
            tagRow.Highlight = Utils.FindChild(row.transform, "selected", Utils.IterativeSearchType.DepthFirst).gameObject;
            tagRow.Sfx = row.GetComponentInChildren<ButtonSfx>(true);
            tagRow.Button = hovered;
            tagRow.Clicked = OnRowClicked;

            Utils.FindChild(row.transform, "name", Utils.IterativeSearchType.DepthFirst).GetComponent<TMP_Text>().text =
                CensorShittyWords.FilterUGC(tag, UGCType.DataPoint, 0L);
            row.SetActive(true);

            // Top-anchored, one pitch per row.
            RectTransform rect = (RectTransform) row.transform;
            rect.anchorMin = new Vector2(rect.anchorMin.x, 1f);
            rect.anchorMax = new Vector2(rect.anchorMax.x, 1f);
            rect.pivot = new Vector2(rect.pivot.x, 1f);
            // For example, index 2 at a pitch of 30 sits 60 below the content's top.
            rect.anchoredPosition = new Vector2(0f, -index * _pitch);
            return tagRow;
        }

        private static void Layout(TextInput input, float width, int count)
        {
            RectTransform fieldRect = (RectTransform) input.m_inputField.transform;
            RectTransform canvasRect = (RectTransform) GetRootCanvas(input).transform;

            // The lowest part of this dialog's own panel.
            float dialogBottomInField = FindDialogBottom(input, fieldRect, canvasRect.rect.height);

            _root.anchorMin = new Vector2(0.5f, 0f);
            _root.anchorMax = new Vector2(0.5f, 0f);
            _root.pivot = new Vector2(0.5f, 1f);
            // The anchor is the field's bottom centre and the pivot is the panel's top. With yMin
            // -15, dialog bottom -80 and Gap 4, y is -69, putting the panel's top at -84, 4 below
            // the dialog.
            _root.anchoredPosition = new Vector2(0f, dialogBottomInField - fieldRect.rect.yMin - Gap);

            // How many rows fit above the screen's bottom edge; past that, the list scrolls instead.
            float panelBottomY = canvasRect.InverseTransformPoint(_root.position).y;
            float fieldScaleToCanvas = _root.lossyScale.y / canvasRect.lossyScale.y;
            // Space down to the canvas bottom less ScreenMargin, converted from canvas units into
            // the panel's units.
            float availableHeight = (panelBottomY - canvasRect.rect.yMin - ScreenMargin) / fieldScaleToCanvas;
            // Never fewer than one row. For example, 200 available, padding 6, pitch 30: (200 -
            // 12) / 30 floors to 6.
            int fitting = Mathf.Max(1, Mathf.FloorToInt((availableHeight - Padding * 2f) / _pitch));
            _visibleRows = Mathf.Min(MaxVisibleRows, Mathf.Min(count, fitting));

            bool needsScroll = count > _visibleRows;
            // While scrolling, the viewport gives up the scrollbar's width plus Gap on the right.
            _viewport.offsetMax = new Vector2(-(Padding + (needsScroll ? (_scrollbarWidth + Gap) : 0f)), -Padding);
            _scrollbarOverlay.gameObject.SetActive(needsScroll);

            // Anchors coincide, so sizeDelta is the panel's full size.
            _root.sizeDelta = new Vector2(width + Padding * 2f + (needsScroll ? (_scrollbarWidth + Gap) : 0f),
                                          _visibleRows * _pitch + Padding * 2f);
        }

        // The lowest edge, in the field's space, of the panel's graphics, skipping the list itself and anything
        // at least 60% of the canvas tall.
        private static float FindDialogBottom(TextInput input, RectTransform field, float canvasHeight)
        {
            Vector3[] corners = new Vector3[4];
            // Starting at the field's own bottom means the result is never above the field.
            float bottom = field.rect.yMin;
            // Only active graphics are collected.
            foreach (Graphic graphic in input.m_panel.GetComponentsInChildren<Graphic>())
            {
                RectTransform rect = graphic.rectTransform;
                // The list's own graphics would otherwise push it lower on every layout.
                if (rect.IsChildOf(_root))
                    continue;
                // Skips full-screen backgrounds and blockers.
                if (rect.rect.height >= 0.6f * canvasHeight)
                    continue;
                rect.GetWorldCorners(corners);
                foreach (Vector3 worldCorner in corners)
                    bottom = Mathf.Min(bottom, field.InverseTransformPoint(worldCorner).y);
            }
            return bottom;
        }

        private static void RefreshHighlight()
        {
            string text = _owner.m_inputField.text;
            foreach (PortalTagListRow row in Rows)
                row.Highlight.SetActive(row.Tag == text);
        }

        private static void ScrollTo(string text)
        {
            // Exact match first, then the first tag starting with the text.
            int index = Rows.FindIndex(row => row.Tag == text);
            if (index < 0)
                index = Rows.FindIndex(row => row.Tag.StartsWith(text, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return;

            // Content y grows as the list scrolls down; 0 is the top.
            float offset = _content.anchoredPosition.y;
            float windowHeight = _visibleRows * _pitch;
            // With pitch 30 and 6 visible rows, row 8 at offset 0 moves the offset to 270 - 180 =
            // 90; a row above the window moves it to that row's top.
            if (index * _pitch < offset)
                offset = index * _pitch;
            else if ((index + 1) * _pitch > offset + windowHeight)
                offset = (index + 1) * _pitch - windowHeight;
            _content.anchoredPosition = new Vector2(0f, offset);
        }

        private static void OnRowClicked(PortalTagListRow row)
        {
            TextInputExtension.SetText(_owner, row.Tag);
            // Caret to the end of the picked tag.
            _owner.m_inputField.stringPosition = _owner.m_inputField.text.Length;

            // The row's own button sound.
            if (row.Sfx && row.Sfx.m_sfxPrefab)
                UnityEngine.Object.Instantiate(row.Sfx.m_sfxPrefab);
        }
    }

    // One row of the list: hover tinting, picking the row's tag into the field on click, and its highlight object.
    internal class PortalTagListRow : MonoBehaviour, IPointerDownHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public string Tag { get; set; }
        public GameObject Highlight { get; set; }
        public ButtonSfx Sfx { get; set; }
        public Selectable Button { get; set; }
        public Action<PortalTagListRow> Clicked { get; set; }

        // Swallowed so presses on the list don't reach what lies behind it.
        public void OnPointerDown(PointerEventData eventData)
        {
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only the left button picks; the root's instance has no Tag and never does.
            if (Tag != null && eventData.button == PointerEventData.InputButton.Left)
                Clicked?.Invoke(this);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            SetHovered(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SetHovered(false);
        }

        // Fades the button's target graphic to its highlighted colour on hover and back to its normal colour on leave.
        private void SetHovered(bool hovered)
        {
            if (Tag == null)
                return;
            // Null when the prefab had no colour-tinted Selectable; rows then have no hover tint.
            if (Button)
            {
                ColorBlock colors = Button.colors;
                Color target = hovered ? colors.highlightedColor : colors.normalColor;
                Button.targetGraphic.CrossFadeColor(target * colors.colorMultiplier, colors.fadeDuration, true, true);
            }
        }
    }

    // Forwards pointer and drag events to the scrollbar it covers.
    internal class PortalTagListScrollbarHandle : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler
    {
        public Scrollbar Target { get; set; }

        /// <summary>
        /// The scrollbar then drags as if it had been hit directly.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) { Target.OnPointerDown(eventData); }
        public void OnPointerUp(PointerEventData eventData) { Target.OnPointerUp(eventData); }
        public void OnInitializePotentialDrag(PointerEventData eventData) { Target.OnInitializePotentialDrag(eventData); }
        public void OnBeginDrag(PointerEventData eventData) { Target.OnBeginDrag(eventData); }
        public void OnDrag(PointerEventData eventData) { Target.OnDrag(eventData); }
    }

    public static class ZdoTags
    {
        /// <summary>
        /// A stable hash is the same on every run, unlike string.GetHashCode, so it can key stored
        /// data.
        /// </summary>
        public static readonly int DestTag = "desttag".GetStableHashCode();
    }
}
