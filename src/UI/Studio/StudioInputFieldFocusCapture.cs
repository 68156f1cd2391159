/*
 * When this object is clicked or selected, activates the Target input field for typing and makes
 * it the EventSystem's selected object, so keyboard focus moves to the field. Nothing happens
 * without a Target.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimAxiom.UI.Studio
{
    internal sealed class StudioInputFieldFocusCapture : MonoBehaviour, IPointerClickHandler, ISelectHandler
    {
        public InputField Target;

        public void OnPointerClick(PointerEventData eventData) { Focus(); }
        public void OnSelect(BaseEventData eventData) { Focus(); }

        private void Focus()
        {
            if (Target == null) return;
            Target.ActivateInputField();
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != Target.gameObject) EventSystem.current.SetSelectedGameObject(Target.gameObject);
        }
    }
}
