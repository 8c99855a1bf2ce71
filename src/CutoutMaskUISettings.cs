using UnityEngine;

/// <summary>
/// Lets a CutoutMaskUI-style Image pass raycasts through holes instead of blocking them.
/// Assign pass-through rects for added hole areas; leave empty to use the parent Mask's RectTransform.
/// Set blockRaycastThroughCutout to true to restore solid blocking inside cutout areas.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(CutoutMaskUI))]
public class CutoutMaskUISettings : MonoBehaviour
{
    [Tooltip("Rects matching cutout/hole areas. Clicks inside are not consumed by this Image. Leave empty to use the parent Mask's RectTransform.")]
    public RectTransform[] raycastPassThroughRects;

    [Tooltip("When enabled, clicks inside cutout/hole areas are consumed by this Image instead of passing through to UI behind.")]
    public bool blockRaycastThroughCutout;

    /// <summary>
    /// Restored to its earlier value when the CutoutMaskUI is disabled.
    /// </summary>
    [Tooltip("The Image on the same object as Mask is usually the cutout shape and still receives raycasts. " +
             "When this is on, that graphic's Raycast Target is turned off while this component is enabled so the hole reaches UI behind the overlay.")]
    public bool disableRaycastOnParentMaskGraphic = true;
}
