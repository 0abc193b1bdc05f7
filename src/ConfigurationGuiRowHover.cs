/*
 * Forwards pointer enter and exit on a built control to its panel's ShowDescription, passing this
 * row on enter and null on exit. Disabling the row clears it only while the panel still reports
 * this row as hovered.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModUtils;

// Details used to identify which ModUtils-built control the cursor is over
internal sealed class ConfigurationGuiRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal ConfigurationGuiPanel Panel;
    internal string RowName;
    internal string Description;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (Panel != null) Panel.ShowDescription(this);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (Panel != null) Panel.ShowDescription(null);
    }

    private void OnDisable()
    {
        if (Panel != null && Panel.HoveredRow == this) Panel.ShowDescription(null);
    }
}
