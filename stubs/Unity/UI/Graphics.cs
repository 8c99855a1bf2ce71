// Stand-in for the engine's UI (UnityEngine.UI Graphic/Image/Button/Slider/Mask, Canvas, CanvasGroup,
// RectTransformUtility): state holders; raycasts in screen space = canvas space, no drawing.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        static Material defaultMaterial;
        Color m_Color = Color.white;
        public Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public virtual Material materialForRendering => defaultMaterial ??= new Material();

        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }

        /// <summary>
        /// Unlike the engine, which returns false for a graphic that is not active and enabled,
        /// this stub never checks that, and CanvasGroup.ignoreParentGroups is not modeled.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => Raycast(sp, eventCamera, false);

        // The engine's filter walk: the graphic's own location check, then every Mask (point inside its rect;
        // inverted when invertMasks) and CanvasGroup (blocksRaycasts) on this object and its parents.
        protected bool Raycast(Vector2 sp, Camera eventCamera, bool invertMasks)
        {
            if (this is Image image && !image.IsRaycastLocationValid(sp, eventCamera)) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (var mask in t.GetComponents<Mask>())
                    if (mask.isActiveAndEnabled && RectTransformUtility.RectangleContainsScreenPoint(mask.rectTransform, sp, eventCamera) == invertMasks)
                        return false;
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.blocksRaycasts) return false;
            }
            return true;
        }
    }

    public class Image : Graphic
    {
        public enum OriginVertical { Bottom, Top }
        public Sprite sprite;
        public int fillOrigin;
        float m_FillAmount = 1f;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) => true;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;

        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.interactable) return false;
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        internal bool Press()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return false;
            onClick.Invoke();
            return true;
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        float m_Min, m_Max = 1f, m_Value;
        public float minValue { get => m_Min; set { m_Min = value; Set(m_Value); } }
        public float maxValue { get => m_Max; set { m_Max = value; Set(m_Value); } }
        public float value { get => m_Value; set => Set(value); }

        void Set(float v)
        {
            v = Mathf.Clamp(v, m_Min, m_Max);
            if (v == m_Value) return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : MonoBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
        public RectTransform rectTransform => transform as RectTransform;
    }
}

namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => rect != null && ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        /// <summary>
        /// The camera is ignored: the screen point is used directly as a world position at the
        /// rectangle's depth, where the engine casts a ray from the camera; false comes only from a
        /// zero scale.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            Vector3 s = rect.lossyScale;
            return s.x != 0f && s.y != 0f;
        }
    }
}
