/*
 * Draws an Image as the inverse of its parent Mask, so the overlay shows everywhere except the
 * mask's shape, and lets pointer input fall through that hole. CutoutMaskUISettings on the same
 * object, read in OnEnable, lists extra hole rects and chooses whether holes still block raycasts.
 * It can also switch off the parent mask graphic's raycasting while this component is enabled;
 * OnDisable restores it.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CutoutMaskUISettings))]
public class CutoutMaskUI : Image 
{
    private CutoutMaskUISettings settings;
    private Mask cachedParentMask;
    private Graphic cachedMaskGraphic;
    private bool storedMaskGraphicRaycast;
    private bool storedMaskGraphicRaycastValid;

    public override bool Raycast(Vector2 sp, Camera eventCamera) 
    {
        return base.Raycast(sp, eventCamera, true);
    }

    public override Material materialForRendering
    {
        get
        {
            Material writeMask = new Material(base.materialForRendering);
            // Children of a Mask normally draw where the stencil test is Equal; NotEqual makes
            // this Image draw only outside the mask's shape.
            writeMask.SetInt("_StencilComp", (int)UnityEngine.Rendering.CompareFunction.NotEqual);
            return writeMask;
        }
    }

    protected override void OnEnable()
    {
        settings = GetComponent<CutoutMaskUISettings>();

        base.OnEnable();

        if (settings == null || !settings.disableRaycastOnParentMaskGraphic)
        {
            return;
        }

        cachedParentMask = GetComponentInParent<Mask>();
        if (cachedParentMask == null)
        {
            return;
        }

        cachedMaskGraphic = cachedParentMask.graphic;
        if (cachedMaskGraphic == null || cachedMaskGraphic == this)
        {
            return;
        }

        // The old flag is saved only when another graphic was changed, so OnDisable restores
        // exactly what was turned off.
        storedMaskGraphicRaycastValid = true;
        storedMaskGraphicRaycast = cachedMaskGraphic.raycastTarget;
        cachedMaskGraphic.raycastTarget = false;
    }

    protected override void OnDisable()
    {
        if (storedMaskGraphicRaycastValid && cachedMaskGraphic != null)
        {
            cachedMaskGraphic.raycastTarget = storedMaskGraphicRaycast;
            storedMaskGraphicRaycastValid = false;
        }

        cachedMaskGraphic = null;
        cachedParentMask = null;

        base.OnDisable();
    }

    public override bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        if (IsInsidePassThroughHole(screenPoint, eventCamera))
        {
            // A point in a hole is rejected, passing the click to UI behind, unless
            // blockRaycastThroughCutout is set; without settings it always passes through.
            return settings != null && settings.blockRaycastThroughCutout;
        }

        return base.IsRaycastLocationValid(screenPoint, eventCamera);
    }

    private bool IsInsidePassThroughHole(Vector2 screenPoint, Camera eventCamera)
    {
        RectTransform[] rects = settings != null ? settings.raycastPassThroughRects : null;
        if (rects != null)
        {
            for (int i = 0; i < rects.Length; i++)
            {
                RectTransform rect = rects[i];
                if (rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, eventCamera))
                {
                    return true;
                }
            }
        }

        // The parent Mask's rect is tested even when pass-through rects are listed; when OnEnable
        // cached no mask, the lookup repeats on each call.
        Mask parentMask = cachedParentMask != null ? cachedParentMask : GetComponentInParent<Mask>();
        if (parentMask != null && parentMask.rectTransform != null &&
            RectTransformUtility.RectangleContainsScreenPoint(parentMask.rectTransform, screenPoint, eventCamera))
        {
            return true;
        }

        return false;
    }
}
