/*
 * Sends the horizontal pointer movement of each drag event on this handle to
 * Owner.DragBlueprintLibraryWidth. Drags are ignored when Owner is unset; the begin and end
 * handlers do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValheimAxiom.UI.Studio
{
    internal sealed class StudioBlueprintLibraryResizeHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public WorkspaceCanvasModule Owner;

        public void OnBeginDrag(PointerEventData eventData) { }
        public void OnDrag(PointerEventData eventData)
        {
            if (Owner != null && eventData != null) Owner.DragBlueprintLibraryWidth(eventData.delta.x);
        }
        public void OnEndDrag(PointerEventData eventData) { }
    }
}
