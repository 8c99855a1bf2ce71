/*
 * Grows the object when the pointer enters and shrinks it back when it leaves, using DOTween scale
 * tweens on this transform. Start adds PointerEnter and PointerExit entries to the required
 * EventTrigger, and exit always returns to a scale of 1, not to the starting scale.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(EventTrigger))]
public class ScaleOnHover : MonoBehaviour
{
    public float scaleFactor = 1.1f;
    public float duration = 0.1f;
    public Ease ease = Ease.OutBack;

    void Start()
    {
        EventTrigger trigger = GetComponent<EventTrigger>();

        // Pointer Enter
        EventTrigger.Entry enter = new EventTrigger.Entry();
        enter.eventID = EventTriggerType.PointerEnter;
        enter.callback.AddListener((data) => OnPointerEnter((PointerEventData)data));
        trigger.triggers.Add(enter);

        // Pointer Exit
        EventTrigger.Entry exit = new EventTrigger.Entry();
        exit.eventID = EventTriggerType.PointerExit;
        exit.callback.AddListener((data) => OnPointerExit((PointerEventData)data));
        trigger.triggers.Add(exit);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        transform.DOScale(scaleFactor, duration).SetEase(ease);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Stopping the enter tween first keeps it from fighting the shrink back.
        transform.DOKill();
        transform.DOScale(1f, duration).SetEase(ease);
    }
}
