// Stand-in for the tween library (DG.Tweening): tweens, sequences, eases and loops, advanced after each frame's Update.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease { Linear, InSine, OutSine, InOutSine, OutQuad, OutCubic, InBack, OutBack, OutElastic }

    /// <summary>
    /// The library's Incremental loop type is absent.
    /// </summary>
    public enum LoopType { Restart, Yoyo }

    public abstract class Tween
    {
        internal object target;
        internal float duration, position;
        internal Ease ease = Ease.OutQuad;
        internal float overshootOrAmplitude = 1.70158f, period;
        internal int loops = 1;
        internal LoopType loopType;
        internal bool unscaled, active = true, started, completed;
        internal TweenCallback onComplete;

        public bool IsActive() => active;

        /// <summary>
        /// The complete argument is ignored: the tween stops where it is and onComplete never runs,
        /// whereas the library, given true, first jumps to the end and calls onComplete.
        /// </summary>
        public void Kill(bool complete = false)
        {
            if (!active) return;
            active = false;
            OnKill();
        }

        internal virtual void OnKill() { }
        internal virtual void Startup() { }
        internal abstract void Apply(float progress);
        internal virtual float Duration => duration;
        internal float FullDuration => Duration * Math.Max(loops, 1);

        // Moves to a time from the start (loops included); returns true when the tween has reached its end.
        internal bool Goto(float time)
        {
            if (!started) { started = true; Startup(); }
            position = time;
            float d = Duration;
            bool done = loops >= 0 && time >= FullDuration;
            int loop;
            float local;
            if (done || d <= 0f) { loop = Math.Max(loops, 1) - 1; local = 1f; }
            else { loop = (int)(time / d); local = (time - loop * d) / d; }
            if (loopType == LoopType.Yoyo && loop % 2 == 1) local = 1f - local;
            Apply(local);
            return done;
        }

        internal void Complete()
        {
            active = false;
            if (completed) return;
            completed = true;
            try { onComplete?.Invoke(); }
            catch (Exception e) { Debug.LogError(e.ToString()); }
        }

        internal float Evaluate(float t)
        {
            const float Pi = (float)Math.PI;
            float s = overshootOrAmplitude;
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - (float)Math.Cos(t * Pi / 2f);
                case Ease.OutSine: return (float)Math.Sin(t * Pi / 2f);
                case Ease.InOutSine: return -0.5f * ((float)Math.Cos(Pi * t) - 1f);
                case Ease.OutCubic: t -= 1f; return t * t * t + 1f;
                case Ease.InBack: return t * t * ((s + 1f) * t - s);
                case Ease.OutBack: t -= 1f; return t * t * ((s + 1f) * t + s) + 1f;
                case Ease.OutElastic:
                {
                    if (t <= 0f) return 0f;
                    if (t >= 1f) return 1f;
                    float d = Duration > 0f ? Duration : 1f;
                    float p = period > 0f ? period : d * 0.3f;
                    float a = s, shift;
                    if (a < 1f) { a = 1f; shift = p / 4f; }
                    else shift = p / (2f * Pi) * (float)Math.Asin(1f / a);
                    return a * (float)Math.Pow(2, -10 * t) * (float)Math.Sin((t * d - shift) * (2f * Pi) / p) + 1f;
                }
                default: return -t * (t - 2f); // OutQuad, the library's default
            }
        }
    }

    public abstract class Tweener : Tween { }

    sealed class TweenerCore<T> : Tweener
    {
        readonly Func<T> getter;
        readonly Action<T> setter;
        readonly Func<T, T, float, T> lerp;
        readonly T endValue;
        T startValue;

        internal TweenerCore(object target, Func<T> getter, Action<T> setter, T endValue, float duration, Func<T, T, float, T> lerp)
        {
            this.target = target; this.getter = getter; this.setter = setter; this.endValue = endValue; this.duration = duration; this.lerp = lerp;
            TweenManager.Add(this);
        }

        internal override void Startup() => startValue = getter();
        internal override void Apply(float progress) => setter(lerp(startValue, endValue, Evaluate(progress)));
    }

    // Joined tweens all start with the sequence; it ends when the longest one does.
    public sealed class Sequence : Tween
    {
        readonly List<Tween> items = new List<Tween>();

        internal Sequence() { ease = Ease.Linear; TweenManager.Add(this); }

        internal override float Duration
        {
            get { float d = 0f; foreach (var t in items) d = Math.Max(d, t.FullDuration); return d; }
        }

        public Sequence Join(Tween t)
        {
            TweenManager.Remove(t);
            items.Add(t);
            return this;
        }

        internal override void Apply(float progress)
        {
            float time = Evaluate(progress) * Duration;
            foreach (var t in items)
                if (t.active && t.Goto(Math.Min(time, t.FullDuration))) t.Complete();
        }

        internal override void OnKill() { foreach (var t in items) t.active = false; }
    }

    static class TweenManager
    {
        static readonly List<Tween> tweens = new List<Tween>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Reset() => tweens.Clear();

        internal static void Add(Tween t)
        {
            Engine.AfterUpdate -= Tick;
            Engine.AfterUpdate += Tick;
            tweens.Add(t);
        }

        internal static void Remove(Tween t) => tweens.Remove(t);

        internal static int KillTarget(object target)
        {
            int n = 0;
            foreach (var t in tweens.ToArray())
                if (t.active && ReferenceEquals(t.target, target)) { t.Kill(); n++; }
            tweens.RemoveAll(t => !t.active);
            return n;
        }

        static void Tick()
        {
            foreach (var t in tweens.ToArray())
            {
                if (!t.active) continue;
                if (t.target is UnityEngine.Object o && o == null) { t.Kill(); continue; }
                try
                {
                    if (t.Goto(t.position + (t.unscaled ? Time.unscaledDeltaTime : Time.deltaTime))) t.Complete();
                }
                catch (Exception e)
                {
                    t.Kill();
                    Debug.LogWarning("Tween killed after an error in its target: " + e.Message);
                }
            }
            tweens.RemoveAll(t => !t.active);
        }
    }

    public static class DOTween
    {
        public static Tweener To(Func<float> getter, Action<float> setter, float endValue, float duration)
            => new TweenerCore<float>(null, getter, setter, endValue, duration, Mathf.LerpUnclamped);

        public static Sequence Sequence() => new Sequence();
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetEase<T>(this T t, Ease ease, float amplitude, float period) where T : Tween
        { t.ease = ease; t.overshootOrAmplitude = amplitude; t.period = period; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        { t.loops = loops < 0 ? -1 : Math.Max(loops, 1); t.loopType = loopType; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.unscaled = isIndependentUpdate; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
    }

    public static class ShortcutExtensions
    {
        static Tweener To(object target, Func<float> get, Action<float> set, float end, float duration)
            => new TweenerCore<float>(target, get, set, end, duration, Mathf.LerpUnclamped);

        public static Tweener DOScale(this Transform target, float endValue, float duration)
            => new TweenerCore<Vector3>(target, () => target.localScale, v => target.localScale = v, new Vector3(endValue, endValue, endValue), duration, Vector3.LerpUnclamped);

        public static Tweener DOScaleY(this Transform target, float endValue, float duration)
            => To(target, () => target.localScale.y, y => { var s = target.localScale; s.y = y; target.localScale = s; }, endValue, duration);

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
            => new TweenerCore<Vector3>(target, () => target.position, v => target.position = v, endValue, duration, Vector3.LerpUnclamped);

        public static Tweener DOOrthoSize(this Camera target, float endValue, float duration)
            => To(target, () => target.orthographicSize, v => target.orthographicSize = v, endValue, duration);

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
            => To(target, () => target.alpha, v => target.alpha = v, endValue, duration);

        /// <summary>
        /// The complete argument is ignored here as well, unlike the library.
        /// </summary>
        public static int DOKill(this Component target, bool complete = false) => TweenManager.KillTarget(target);
    }

    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this Graphic target, float endValue, float duration)
            => new TweenerCore<float>(target, () => target.color.a, a => { var c = target.color; c.a = a; target.color = c; }, endValue, duration, Mathf.LerpUnclamped);

        public static Tweener DOFillAmount(this Image target, float endValue, float duration)
            => new TweenerCore<float>(target, () => target.fillAmount, v => target.fillAmount = v, endValue, duration, Mathf.LerpUnclamped);

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
            => new TweenerCore<Color>(target, () => target.color, v => target.color = v, endValue, duration, Color.LerpUnclamped);
    }
}
