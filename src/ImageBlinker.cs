/*
 * Sets the Image's alpha to from at start, then tweens it to to over duration; with the default
 * loops of -1 and Yoyo, the fade runs back and forth without end.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Events;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Image))]
public class ImageBlinker : MonoBehaviour
{
    public float from;
    public float duration = 0.5f;
    public Ease ease = Ease.InOutSine;
    public float to = 1;
    public int loops = -1;
    public LoopType loopType = LoopType.Yoyo;

    void Start()
    {
        var image = GetComponent<Image>();
        Color start = image.color;
        start.a = from;
        image.color = start;

        image.DOFade(to, duration).SetEase(ease).SetLoops(loops, loopType);
    }
}
