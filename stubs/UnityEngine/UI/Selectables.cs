// Stand-in for uGUI's controls (not Unity's code): Selectable, Button, Slider, Scrollbar, ScrollRect and InputField driven by the event system's pointer events.
using System.Text;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    internal static class Axes
    {
        internal static float Get(Vector2 v, int axis) { return axis == 0 ? v.x : v.y; }
        internal static void Set(ref Vector2 v, int axis, float value) { if (axis == 0) v.x = value; else v.y = value; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
    }

    public struct Navigation
    {
        /// <summary>
        /// Only None and Automatic exist here; Unity also has Horizontal, Vertical and Explicit. No
        /// Selectable in this stub responds to move (arrow-key) navigation.
        /// </summary>
        public enum Mode { None = 0, Automatic = 3 }

        public Mode mode { get; set; }
    }

    // Takes the selection on a left press when it is interactable and navigable. The tint
    // colours are kept, not drawn.
    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// All states except disabled default to plain white here. Unity's default ColorBlock
        /// shades the highlighted, pressed, selected and disabled colours grey.
        /// </summary>
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white,
            selectedColor = Color.white, disabledColor = new Color(1f, 1f, 1f, 0.5f), colorMultiplier = 1f,
        };
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        // Sliders and scrollbars follow the pointer from the first pixel of a drag.
        internal virtual bool DragsAtOnce { get { return false; } }

        internal bool Accepts(PointerEventData eventData)
        {
            // Only the control's own interactable flag is checked. Unity's IsInteractable also
            // honours the interactable flags of enclosing CanvasGroups.
            return eventData.button == PointerEventData.InputButton.Left && IsActive() && interactable;
        }

        public void Select()
        {
            EventSystem system = EventSystem.current;
            if (system != null && system.currentSelectedGameObject != gameObject) system.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (Accepts(eventData) && navigation.mode != Navigation.Mode.None) Select();
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// Only a left click invokes onClick; this Button does not implement the submit handler, so
        /// a Submit event does not press it as it does in Unity.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (Accepts(eventData)) onClick.Invoke();
        }
    }

    // The value follows the pointer along the handle's (else the fill's) parent rect; the fill
    // and handle anchors show it.
    public class Slider : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        public class SliderEvent : UnityEvent<float> { }

        private float m_min, m_max = 1f, m_value;
        private bool m_whole;
        private Direction m_direction;
        private RectTransform m_fill, m_handle;
        private Vector2 m_offset;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get { return m_min; } set { m_min = value; Set(m_value, true); UpdateVisuals(); } }
        public float maxValue { get { return m_max; } set { m_max = value; Set(m_value, true); UpdateVisuals(); } }
        public bool wholeNumbers { get { return m_whole; } set { m_whole = value; Set(m_value, true); UpdateVisuals(); } }
        public float value { get { return m_whole ? Mathf.Round(m_value) : m_value; } set { Set(value, true); } }
        public Direction direction { get { return m_direction; } set { m_direction = value; UpdateVisuals(); } }
        public RectTransform fillRect { get { return m_fill; } set { m_fill = value; UpdateVisuals(); } }
        public RectTransform handleRect { get { return m_handle; } set { m_handle = value; UpdateVisuals(); } }

        internal override bool DragsAtOnce { get { return true; } }

        private int Axis { get { return m_direction == Direction.LeftToRight || m_direction == Direction.RightToLeft ? 0 : 1; } }
        private bool Reversed { get { return m_direction == Direction.RightToLeft || m_direction == Direction.TopToBottom; } }
        private float Normalized { get { return m_min == m_max ? 0f : Mathf.Clamp01((value - m_min) / (m_max - m_min)); } }

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_min, m_max), Mathf.Max(m_min, m_max));
            if (m_whole) v = Mathf.Round(v);
            if (v == m_value) return;
            m_value = v;
            UpdateVisuals();
            if (notify) onValueChanged.Invoke(v);
        }

        private void UpdateVisuals()
        {
            int axis = Axis;
            float n = Normalized;
            if (m_fill != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (Reversed) Axes.Set(ref min, axis, 1f - n); else Axes.Set(ref max, axis, n);
                m_fill.anchorMin = min;
                m_fill.anchorMax = max;
            }
            if (m_handle != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                Axes.Set(ref min, axis, Reversed ? 1f - n : n);
                Axes.Set(ref max, axis, Reversed ? 1f - n : n);
                m_handle.anchorMin = min;
                m_handle.anchorMax = max;
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!Accepts(eventData)) return;
            base.OnPointerDown(eventData);
            m_offset = Vector2.zero;
            if (m_handle != null && RectTransformUtility.RectangleContainsScreenPoint(m_handle, eventData.position, eventData.pressEventCamera)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(m_handle, eventData.position, eventData.pressEventCamera, out Vector2 local))
                m_offset = local - m_handle.rect.center;
            else
                Follow(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Accepts(eventData)) Follow(eventData);
        }

        private void Follow(PointerEventData eventData)
        {
            RectTransform area = (m_handle != null ? m_handle.parent : m_fill != null ? m_fill.parent : null) as RectTransform;
            if (area == null) return;
            int axis = Axis;
            Rect r = area.rect;
            if (Axes.Get(r.size, axis) <= 0f) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            local -= r.position + m_offset;
            float t = Mathf.Clamp01(Axes.Get(local, axis) / Axes.Get(r.size, axis));
            Set(Mathf.Lerp(m_min, m_max, Reversed ? 1f - t : t), true);
        }
    }

    // value 0..1 places a handle of the given size (a fraction of the sliding area).
    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        public class ScrollEvent : UnityEvent<float> { }

        private float m_value, m_size = 0.2f;
        private Direction m_direction;
        private RectTransform m_handle;
        private Vector2 m_offset;

        /// <summary>
        /// value, size and onValueChanged are internal here; Unity's Scrollbar exposes all three
        /// publicly, and value has a public setter. Outside code moves this scrollbar only through
        /// its owner ScrollRect.
        /// </summary>
        internal ScrollEvent onValueChanged { get; } = new ScrollEvent();
        internal float value { get { return m_value; } }
        internal float size { get { return m_size; } set { m_size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public Direction direction { get { return m_direction; } set { m_direction = value; UpdateVisuals(); } }
        public RectTransform handleRect { get { return m_handle; } set { m_handle = value; UpdateVisuals(); } }

        internal override bool DragsAtOnce { get { return true; } }

        private int Axis { get { return m_direction == Direction.LeftToRight || m_direction == Direction.RightToLeft ? 0 : 1; } }
        private bool Reversed { get { return m_direction == Direction.RightToLeft || m_direction == Direction.TopToBottom; } }

        internal void Set(float input, bool notify)
        {
            float v = Mathf.Clamp01(input);
            if (v == m_value) return;
            m_value = v;
            UpdateVisuals();
            if (notify) onValueChanged.Invoke(v);
        }

        private void UpdateVisuals()
        {
            if (m_handle == null) return;
            int axis = Axis;
            float move = m_value * (1f - m_size);
            Vector2 min = Vector2.zero, max = Vector2.one;
            if (Reversed) { Axes.Set(ref min, axis, 1f - move - m_size); Axes.Set(ref max, axis, 1f - move); }
            else { Axes.Set(ref min, axis, move); Axes.Set(ref max, axis, move + m_size); }
            m_handle.anchorMin = min;
            m_handle.anchorMax = max;
        }

        // A press on the track outside the handle pages one handle size towards the pointer.
        public override void OnPointerDown(PointerEventData eventData)
        {
            // Each press pages the scrollbar once. Unity keeps paging by one size, repeating while
            // the pointer stays down on the track.
            if (!Accepts(eventData)) return;
            base.OnPointerDown(eventData);
            if (m_handle == null || RectTransformUtility.RectangleContainsScreenPoint(m_handle, eventData.position, eventData.pressEventCamera)) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(m_handle, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            int axis = Axis;
            float towards = Axes.Get(local, axis) < Axes.Get(m_handle.rect.center, axis) ? -1f : 1f;
            if (Reversed) towards = -towards;
            Set(m_value + towards * m_size, true);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            m_offset = Vector2.zero;
            if (!Accepts(eventData) || m_handle == null) return;
            if (RectTransformUtility.RectangleContainsScreenPoint(m_handle, eventData.position, eventData.pressEventCamera)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(m_handle, eventData.position, eventData.pressEventCamera, out Vector2 local))
                m_offset = local - m_handle.rect.center;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!Accepts(eventData) || m_handle == null || !(m_handle.parent is RectTransform area)) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            int axis = Axis;
            Rect r = area.rect;
            Vector2 corner = local - r.position - m_offset - m_handle.rect.size * 0.5f;
            float room = Axes.Get(r.size, axis) * (1f - m_size);
            if (room <= 0f) return;
            float t = Mathf.Clamp01(Axes.Get(corner, axis) / room);
            Set(Reversed ? 1f - t : t, true);
        }
    }

    // Moves its content inside the viewport by wheel (scrollSensitivity per notch), by dragging
    // and by the normalized positions; Clamped keeps the content covering the viewport. Each
    // frame it clamps, runs the inertia and updates its scrollbar.
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        private Scrollbar m_vbar;
        private Vector2 m_pointerStart, m_contentStart, m_velocity, m_previous;
        private bool m_dragging;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        public Scrollbar verticalScrollbar
        {
            get { return m_vbar; }
            set
            {
                if (m_vbar != null) m_vbar.onValueChanged.Remove(new UnityAction<float>(SetVertical));
                m_vbar = value;
                if (m_vbar != null) m_vbar.onValueChanged.AddListener(SetVertical);
                UpdateScrollbar();
            }
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (!Bounds(out Vector2 min, out Vector2 max, out Rect view)) return 0f;
                float hidden = max.y - min.y - view.height;
                if (hidden <= 0f) return view.yMin > min.y ? 1f : 0f;
                return (view.yMin - min.y) / hidden;
            }
            set { SetVertical(value); }
        }

        public void StopMovement() { m_velocity = Vector2.zero; }

        private RectTransform View { get { return viewport != null ? viewport : transform as RectTransform; } }

        private void SetVertical(float value)
        {
            if (content == null || !Bounds(out Vector2 min, out Vector2 max, out Rect view)) return;
            float hidden = max.y - min.y - view.height;
            float d = view.yMin - value * hidden - min.y;
            if (Mathf.Abs(d) > 0.01f) content.anchoredPosition += new Vector2(0f, d);
        }

        // The content's bounds in the viewport's space, grown to the viewport size by its pivot
        // when smaller.
        private bool Bounds(out Vector2 min, out Vector2 max, out Rect view)
        {
            min = max = Vector2.zero;
            view = default(Rect);
            RectTransform v = View;
            if (content == null || v == null) return false;
            view = v.rect;
            Vector3[] corners = new Vector3[4];
            content.GetWorldCorners(corners);
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 c in corners)
            {
                Vector2 p = v.InverseTransformPoint(c);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            for (int axis = 0; axis < 2; axis++)
            {
                float excess = Axes.Get(view.size, axis) - (Axes.Get(max, axis) - Axes.Get(min, axis));
                if (excess <= 0f) continue;
                Axes.Set(ref min, axis, Axes.Get(min, axis) - excess * Axes.Get(content.pivot, axis));
                Axes.Set(ref max, axis, Axes.Get(max, axis) + excess * (1f - Axes.Get(content.pivot, axis)));
            }
            return true;
        }

        private void Clamp()
        {
            // Elastic is treated like Clamped here: content is snapped back inside the viewport at
            // once. It never overshoots and springs back as Unity's elastic movement does.
            if (movementType == MovementType.Unrestricted || content == null || !Bounds(out Vector2 min, out Vector2 max, out Rect view)) return;
            Vector2 offset = Vector2.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                if (axis == 0 ? !horizontal : !vertical) continue;
                if (Axes.Get(min, axis) > Axes.Get(view.min, axis)) Axes.Set(ref offset, axis, Axes.Get(view.min, axis) - Axes.Get(min, axis));
                else if (Axes.Get(max, axis) < Axes.Get(view.max, axis)) Axes.Set(ref offset, axis, Axes.Get(view.max, axis) - Axes.Get(max, axis));
            }
            if (offset.sqrMagnitude > 0.0001f) { content.anchoredPosition += offset; m_velocity = Vector2.zero; }
        }

        private void Move(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            content.anchoredPosition = position;
            Clamp();
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (!IsActive() || content == null) return;
            Vector2 d = eventData.scrollDelta;
            if (vertical && !horizontal && Mathf.Abs(d.x) > Mathf.Abs(d.y)) d.y = d.x;
            if (horizontal && !vertical && Mathf.Abs(d.y) > Mathf.Abs(d.x)) d.x = d.y;
            Move(content.anchoredPosition + new Vector2(d.x, -d.y) * scrollSensitivity);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, eventData.pressEventCamera, out m_pointerStart)) return;
            m_contentStart = content.anchoredPosition;
            m_previous = m_contentStart;
            m_velocity = Vector2.zero;
            m_dragging = true;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!m_dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            Move(m_contentStart + (local - m_pointerStart));
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) m_dragging = false;
        }

        private void LateUpdate()
        {
            if (content == null) return;
            float dt = Time.unscaledDeltaTime;
            Vector2 pos = content.anchoredPosition;
            if (m_dragging && inertia && dt > 0f) m_velocity += ((pos - m_previous) / dt - m_velocity) * Mathf.Clamp01(dt * 10f);
            else if (!m_dragging && inertia && dt > 0f && m_velocity.sqrMagnitude > 1f)
            {
                m_velocity *= Mathf.Pow(decelerationRate, dt);
                if (m_velocity.sqrMagnitude < 1f) m_velocity = Vector2.zero;
                Move(pos + m_velocity * dt);
            }
            else if (!m_dragging) m_velocity = Vector2.zero;
            Clamp();
            m_previous = content.anchoredPosition;
            UpdateScrollbar();
        }

        private void UpdateScrollbar()
        {
            if (m_vbar == null || content == null || !Bounds(out Vector2 min, out Vector2 max, out Rect view)) return;
            float contentHeight = max.y - min.y;
            m_vbar.size = contentHeight > 0f ? Mathf.Clamp01(view.height / contentHeight) : 1f;
            m_vbar.Set(verticalNormalizedPosition, false);
            // AutoHideAndExpandViewport only hides and shows the scrollbar here, like AutoHide.
            // Unity additionally resizes the viewport to fill the space the hidden scrollbar
            // leaves.
            if (verticalScrollbarVisibility != ScrollbarVisibility.Permanent)
            {
                bool needed = contentHeight - view.height > 0.01f;
                if (m_vbar.gameObject.activeSelf != needed) m_vbar.gameObject.SetActive(needed);
            }
        }
    }

    // Focused text entry. Typed text comes from Input.inputString: each frame the focused field
    // appends the typed characters its content type accepts and Backspace deletes the last one;
    // the whole text is selected on activation, so the first key replaces (or clears) it. Return
    // ends a single-line edit, Escape ends it restoring the text it had when activated; ending
    // fires onEndEdit. Selecting the field (a click on it) activates it, deselecting it (a click
    // elsewhere) ends the edit, as does disabling it.
    public class InputField : Selectable, IPointerClickHandler
    {
        /// <summary>
        /// Only these three content types exist here, with Unity's numbering. Unity also defines
        /// types such as Autocorrected, Alphanumeric, Name, EmailAddress, Password, Pin and Custom.
        /// </summary>
        public enum ContentType { Standard = 0, IntegerNumber = 2, DecimalNumber = 3 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        private string m_text = string.Empty, m_original = string.Empty;
        private Text m_textComponent;
        private Graphic m_placeholder;
        private bool m_focused, m_allSelected;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public bool isFocused { get { return m_focused; } }

        public Text textComponent { get { return m_textComponent; } set { m_textComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get { return m_placeholder; } set { m_placeholder = value; UpdateLabel(); } }

        public string text
        {
            get { return m_text; }
            set
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in value ?? string.Empty) if (contentType == ContentType.Standard || Accepts(sb, c)) sb.Append(c);
                string v = sb.ToString();
                if (v == m_text) return;
                m_text = v;
                UpdateLabel();
                onValueChanged.Invoke(m_text);
            }
        }

        public void ActivateInputField()
        {
            if (m_focused || !IsActive() || !interactable) return;
            m_focused = true;
            m_allSelected = true;
            m_original = m_text;
        }

        public void DeactivateInputField()
        {
            if (!m_focused) return;
            m_focused = false;
            onEndEdit.Invoke(m_text);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!Accepts(eventData)) return;
            base.OnPointerDown(eventData);
            ActivateInputField();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (Accepts(eventData)) ActivateInputField();
        }

        public override void OnSelect(BaseEventData eventData) { ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); }

        private void OnEnable() { UpdateLabel(); }
        private void OnDisable() { DeactivateInputField(); }

        private void Update()
        {
            if (!m_focused) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                text = m_original;
                DeactivateInputField();
                return;
            }
            // With Control held, nothing is typed, so there are no clipboard or select-all
            // shortcuts. Unity's InputField handles copy, cut, paste and select-all keys.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) return;
            Type(Input.inputString);
        }

        // Applies typed characters as the keyboard does: see the class comment.
        internal void Type(string typed)
        {
            if (!m_focused || string.IsNullOrEmpty(typed)) return;
            StringBuilder sb = new StringBuilder(m_text);
            foreach (char c in typed)
            {
                if (m_allSelected && (c == '\b' || !char.IsControl(c))) sb.Clear();
                if (c != '\n' && c != '\r') m_allSelected = false;
                // There is no caret, so Backspace always removes the last character and typed
                // characters always go at the end. Unity's field edits at the caret or replaces
                // the selection.
                if (c == '\b') { if (sb.Length > 0) sb.Length--; continue; }
                if (c == '\n' || c == '\r')
                {
                    if (lineType == LineType.MultiLineNewline) { sb.Append('\n'); continue; }
                    text = sb.ToString();
                    DeactivateInputField();
                    return;
                }
                if (char.IsControl(c)) continue;
                if (contentType == ContentType.Standard || Accepts(sb, c)) sb.Append(c);
            }
            text = sb.ToString();
        }

        // Numbers: digits, a leading minus, and for decimals one point or comma.
        private bool Accepts(StringBuilder current, char c)
        {
            if (c >= '0' && c <= '9') return true;
            if (c == '-') return current.Length == 0;
            if (contentType == ContentType.DecimalNumber && (c == '.' || c == ','))
                return current.ToString().IndexOf('.') < 0 && current.ToString().IndexOf(',') < 0;
            return false;
        }

        private void UpdateLabel()
        {
            if (m_textComponent != null) m_textComponent.text = m_text;
            if (m_placeholder != null) m_placeholder.enabled = m_text.Length == 0;
        }
    }
}
