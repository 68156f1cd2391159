/*
 * Pointer-event components for a studio workspace UI. A click-to-edit numeric label covers itself
 * with a temporary InputField, then parses, rounds and clamps the typed text and passes the result
 * to a caller-supplied setter. Two scroll relays turn each wheel event into a fixed pixel step on
 * a ScrollRect. Drag handles pass raw pointer deltas to resize methods on WorkspaceCanvasModule.
 * The editor reads and writes its value only through the GetValue and SetValue delegates, and each
 * handler marks its events as used.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimAxiom.UI.Studio
{
    /// <summary>
    /// Turns a clicked Text label into an editor; the overlay exists only between the click and the
    /// end of editing.
    /// </summary>
    internal sealed class StudioNumericValueEditor : MonoBehaviour, IPointerClickHandler
    {
        public Text DisplayText;
        public string InputName;
        public float MinValue;
        public float MaxValue;
        public bool WholeNumbers;
        public int DecimalPlaces;
        public string Suffix;
        /// <summary>
        /// If this getter is null or throws, the value falls back to MinValue.
        /// </summary>
        public Func<float> GetValue;
        /// <summary>
        /// Gets the already rounded and clamped value; if it is null, a valid entry is accepted but
        /// nothing is stored.
        /// </summary>
        public Action<float> SetValue;

        /// <summary>
        /// Non-null while an edit is open; BeginEdit uses it to ignore further clicks, and Commit
        /// clears it before destroying the overlay.
        /// </summary>
        private GameObject _inputObject;
        /// <summary>
        /// Makes a nested call to Commit return at once while an earlier call is still running.
        /// </summary>
        private bool _committing;

        public void OnPointerClick(PointerEventData eventData)
        {
            BeginEdit();
        }

        private void BeginEdit()
        {
            if (_inputObject != null)
            {
                return;
            }

            // Falls back to a Text on this GameObject; without any label, clicking does nothing.
            Text label = DisplayText != null ? DisplayText : GetComponent<Text>();
            if (label == null)
            {
                return;
            }

            // The overlay is a child of the label so that it takes the label's position and size;
            // its name defaults when InputName is empty.
            GameObject inputObject = StudioUIFactory.CreateRect(string.IsNullOrEmpty(InputName) ? "NumericValueInput" : InputName, label.transform, new Color(0.020f, 0.028f, 0.038f, 0.98f));
            StudioUIFactory.Stretch(inputObject.GetComponent<RectTransform>(), -3f, -2f, -3f, -2f);
            Image background = inputObject.GetComponent<Image>();
            if (background != null)
            {
                background.raycastTarget = true;
            }

            // The font size and alignment come from the label, so the edited text lines up with
            // the hidden label text.
            Text textComponent = StudioUIFactory.CreateText(inputObject.name + "Text", inputObject.transform, string.Empty, label.fontSize, StudioPalette.Text, label.alignment);
            textComponent.supportRichText = false;
            textComponent.raycastTarget = false;
            StudioUIFactory.Stretch(textComponent.rectTransform, 4f, 0f, 4f, 0f);

            InputField input = inputObject.AddComponent<InputField>();
            input.textComponent = textComponent;
            input.lineType = InputField.LineType.SingleLine;
            // The content type limits typing to integer or decimal characters, to match how Commit
            // will round.
            input.contentType = WholeNumbers ? InputField.ContentType.IntegerNumber : InputField.ContentType.DecimalNumber;
            input.targetGraphic = background;
            // Seeds the field with the current value in invariant format, e.g. 2.50 with two
            // decimal places shows as "2.5".
            input.text = FormatNumberForEdit(GetCurrentValue(), WholeNumbers, DecimalPlaces);
            input.caretColor = StudioPalette.Text;
            input.selectionColor = new Color(0.16f, 0.43f, 0.92f, 0.35f);
            StudioInputFieldFocusCapture capture = inputObject.AddComponent<StudioInputFieldFocusCapture>();
            capture.Target = input;
            // onEndEdit fires on submit and on loss of focus, so either one commits the edit.
            input.onEndEdit.AddListener(text => Commit(input, text));

            _inputObject = inputObject;
            // Hides the label so its text does not show beneath the overlay.
            label.enabled = false;
            input.ActivateInputField();
            input.Select();
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(inputObject);
            }
        }

        /// <summary>
        /// Any exception from the getter is swallowed, and MinValue is returned instead.
        /// </summary>
        private float GetCurrentValue()
        {
            try
            {
                if (GetValue != null)
                {
                    return GetValue();
                }
            }
            catch
            {
            }

            return MinValue;
        }

        private void Commit(InputField input, string text)
        {
            if (_committing)
            {
                return;
            }

            _committing = true;
            bool committed = false;
            // Example with WholeNumbers true, MinValue 0 and MaxValue 10: "12.6" parses to 12.6,
            // rounds to 13 and clamps to 10.
            if (TryParseNumber(text, out float parsed))
            {
                if (WholeNumbers)
                {
                    parsed = Mathf.Round(parsed);
                }

                parsed = Mathf.Clamp(parsed, MinValue, MaxValue);
                if (SetValue != null)
                {
                    SetValue(parsed);
                }

                committed = true;
            }

            // The label is shown again whether or not parsing succeeded.
            Text label = DisplayText != null ? DisplayText : GetComponent<Text>();
            if (label != null)
            {
                label.enabled = true;
            }

            if (_inputObject != null)
            {
                GameObject oldInput = _inputObject;
                _inputObject = null;
                // Destroy takes effect at the end of the frame; _inputObject is cleared first so a
                // new click can start a fresh edit.
                Destroy(oldInput);
            }

            // Only a failed parse rewrites the label, using the getter's value plus Suffix; after
            // a success the label text is not changed here.
            if (!committed && label != null)
            {
                label.text = FormatNumberForDisplay(GetCurrentValue(), WholeNumbers, DecimalPlaces) + (Suffix ?? string.Empty);
            }

            _committing = false;
        }

        /// <summary>
        /// Removes the unit characters %, °, m and M, then turns a comma into a period. For example
        /// "12,5 m" becomes "12,5" after trimming, then "12.5", which parses to 12.5; null or empty
        /// text returns false.
        /// </summary>
        private static bool TryParseNumber(string text, out float value)
        {
            value = 0f;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string normalized = text.Trim()
                .Replace("%", string.Empty)
                .Replace("°", string.Empty)
                .Replace("m", string.Empty)
                .Replace("M", string.Empty)
                .Trim()
                .Replace(',', '.');
            return float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static string FormatNumberForEdit(float value, bool wholeNumbers, int decimalPlaces)
        {
            if (wholeNumbers)
            {
                return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
            }

            // A DecimalPlaces of 0 or less allows up to three decimals, and larger counts are
            // capped at three. Since '#' drops trailing zeros, 3.10 formats as "3.1".
            string format = decimalPlaces <= 0 ? "0.###" : "0." + new string('#', Mathf.Clamp(decimalPlaces, 1, 3));
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Public and invariant-culture so callers can format label text the same way Commit does
        /// after a failed edit.
        /// </summary>
        public static string FormatNumberForDisplay(float value, bool wholeNumbers, int decimalPlaces)
        {
            if (wholeNumbers)
            {
                return Mathf.RoundToInt(value).ToString("0", CultureInfo.InvariantCulture);
            }
            string format = decimalPlaces <= 0 ? "0.###" : "0." + new string('#', Mathf.Clamp(decimalPlaces, 1, 3));
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Each wheel event moves a fixed distance of max(24, RowPixels) pixels, whatever the size of
    /// scrollDelta. The distance is converted to a normalized step: with content 1064 and viewport
    /// 400, 64 / 664 ≈ 0.096.
    /// </summary>
    internal sealed class StudioInspectorScrollRelay : MonoBehaviour, IScrollHandler
    {
        public ScrollRect Target;
        public float RowPixels = 64f;

        public void OnScroll(PointerEventData eventData)
        {
            if (Target == null || Target.content == null || Target.viewport == null || eventData == null)
            {
                return;
            }

            float contentHeight = Target.content.rect.height;
            float viewportHeight = Target.viewport.rect.height;
            // The floor of 1 avoids dividing by zero or a negative number when the content fits
            // inside the viewport; the step then becomes large, and Clamp01 pins the position at
            // an end.
            float scrollableHeight = Mathf.Max(1f, contentHeight - viewportHeight);
            float deltaY = eventData.scrollDelta.y;
            if (Mathf.Abs(deltaY) < 0.001f)
            {
                return;
            }

            // A positive deltaY raises verticalNormalizedPosition, moving toward the top of the
            // content.
            float direction = deltaY > 0f ? 1f : -1f;
            float amount = direction * Mathf.Max(24f, RowPixels) / scrollableHeight;
            // Stops any inertia left over so it does not add to the wheel step.
            Target.StopMovement();
            Target.verticalNormalizedPosition = Mathf.Clamp01(Target.verticalNormalizedPosition + amount);
            eventData.Use();
        }
    }

    /// <summary>
    /// The same wheel-to-step mapping as the inspector relay, but with a floor of 40 pixels and a
    /// default of 80.
    /// </summary>
    internal sealed class StudioBuildBrowserScrollRelay : MonoBehaviour, IScrollHandler
    {
        public ScrollRect Target;
        public float RowPixels = 80f;

        public void OnScroll(PointerEventData eventData)
        {
            if (Target == null || Target.content == null || Target.viewport == null || eventData == null)
            {
                return;
            }

            float contentHeight = Target.content.rect.height;
            float viewportHeight = Target.viewport.rect.height;
            float scrollableHeight = Mathf.Max(1f, contentHeight - viewportHeight);
            float deltaY = eventData.scrollDelta.y;
            if (Mathf.Abs(deltaY) < 0.001f)
            {
                return;
            }

            float direction = deltaY > 0f ? 1f : -1f;
            float amount = direction * Mathf.Max(40f, RowPixels) / scrollableHeight;
            Target.StopMovement();
            Target.verticalNormalizedPosition = Mathf.Clamp01(Target.verticalNormalizedPosition + amount);
            eventData.Use();
        }
    }

    internal enum StudioDockResizeEdge
    {
        Left,
        Right
    }

    /// <summary>
    /// Passes the horizontal pointer delta to the owner without changing it. Edge Right calls
    /// AdjustLeftDockWidth and Edge Left calls AdjustRightDockWidth.
    /// </summary>
    internal sealed class StudioDockResizeHandle : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public WorkspaceCanvasModule Owner;
        public StudioDockResizeEdge Edge;

        /// <summary>
        /// Set on pointer down and cleared on pointer up; drag events are passed on only in
        /// between.
        /// </summary>
        private bool _dragging;

        public void OnPointerDown(PointerEventData eventData)
        {
            _dragging = true;
            if (eventData != null)
            {
                eventData.Use();
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || Owner == null || eventData == null)
            {
                return;
            }

            if (Edge == StudioDockResizeEdge.Right)
            {
                Owner.AdjustLeftDockWidth(eventData.delta.x);
            }
            else
            {
                Owner.AdjustRightDockWidth(eventData.delta.x);
            }

            eventData.Use();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _dragging = false;
            if (eventData != null)
            {
                eventData.Use();
            }
        }
    }

    /// <summary>
    /// Passes the vertical pointer delta of a drag to AdjustBuildBrowserHeight without changing it;
    /// the same pointer-down and pointer-up gating applies.
    /// </summary>
    internal sealed class StudioBuildBrowserResizeHandle : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public WorkspaceCanvasModule Owner;

        private bool _dragging;

        public void OnPointerDown(PointerEventData eventData)
        {
            _dragging = true;
            if (eventData != null)
            {
                eventData.Use();
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || Owner == null || eventData == null)
            {
                return;
            }

            Owner.AdjustBuildBrowserHeight(eventData.delta.y);
            eventData.Use();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _dragging = false;
            if (eventData != null)
            {
                eventData.Use();
            }
        }
    }
}
