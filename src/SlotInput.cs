using UnityEngine;
using UnityEngine.EventSystems;

namespace SelroDor;

/// <summary>
/// Added to every inventory slot by MouseControls.SlotMade. Passes the pointer entering the slot,
/// the wheel over it and a number key 1-8 pressed while over it on to MouseControls.
/// </summary>
internal sealed class SlotInput : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IScrollHandler
{
    private bool _over;

    public void OnPointerEnter(PointerEventData eventData)
    {
        _over = true;
        MouseControls.Entered(GetComponent<InventoryElement>());
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _over = false;
    }

    public void OnScroll(PointerEventData eventData)
    {
        MouseControls.Wheel(GetComponent<InventoryElement>(), eventData.scrollDelta.y);
    }

    private void Update()
    {
        if (!_over)
            return;
        // Digits 1 to 8 map to hotbar columns 0 to 7; only the first one pressed this frame counts.
        for (int i = 0; i < 8; i++)
        {
            if (ZInput.GetKeyDown(KeyCode.Alpha1 + i))
            {
                MouseControls.Number(GetComponent<InventoryElement>(), i);
                return;
            }
        }
    }
}
