/*
 * Forwards right-button clicks on a UI element to a callback, passing along the slot index stored
 * on this component.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DSPMolecularHub
{
    public class SlotRightClick : MonoBehaviour, IPointerClickHandler
    {
        public int slotIndex;
        public Action<int> onRightClick;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null)
                return;

            if (eventData.button != PointerEventData.InputButton.Right)
                return;

            // With no callback assigned, the click is silently dropped.
            if (onRightClick != null)
                onRightClick(slotIndex);
        }
    }
}
