/*
 * Moves a target panel by pointer drags unless the press began on a button, storing each new
 * position in HubWindow's shared static.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DSPMolecularHub
{
    public class WindowDrag : MonoBehaviour, IDragHandler, IPointerDownHandler
    {
        public RectTransform target;
        public Canvas canvas;

        private bool dragging;

        public void OnPointerDown(PointerEventData eventData)
        {
            // Cleared on each press so a press on a button never continues an earlier drag.
            dragging = false;

            if (eventData == null)
                return;

            // 點到按鈕時不要拖曳
            GameObject pointedObject = eventData.pointerCurrentRaycast.gameObject;
            if (pointedObject != null && pointedObject.GetComponentInParent<Button>() != null)
                return;

            dragging = true;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging)
                return;

            if (target == null)
                return;

            if (canvas == null)
                return;

            if (eventData == null)
                return;

            // Screen-pixel delta divided by canvas scale gives anchored units: 20 px at scale 2
            // moves the panel 10.
            float scale = canvas.scaleFactor;

            // Zero, negative or NaN scale falls back to 1.
            if (!(scale > 0.0001f))
                scale = 1f;

            target.anchoredPosition += eventData.delta / scale;

            // 拖曳後記住最後位置
            HubWindow.SavedPanelPos = target.anchoredPosition;
        }
    }
}
