/*
 * When useOverrideColor is set, pushes overrideColor onto every listed Graphic each frame and on
 * inspector edits, overwriting colors set elsewhere.
 */
using UnityEngine;
using UnityEngine.UI;

public class CanvasGroupUtils : MonoBehaviour
{
    public Graphic[] graphics;
    public Color overrideColor = Color.white;
    public bool useOverrideColor = false;

    private void OnValidate()
    {
        RefreshColor();
    }

    void Update()
    {
        RefreshColor();
    }

    private void RefreshColor()
    {
        if (useOverrideColor)
        {
            foreach (var item in graphics)
                item.color = overrideColor;
        }
    }
}
