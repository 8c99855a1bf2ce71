// Stand-in for the engine's animation curve (UnityEngine.AnimationCurve, Keyframe): Hermite interpolation between keys,
// clamped outside the first and last key.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0; outTangent = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] _keys;
        public AnimationCurve(params Keyframe[] keys) { _keys = keys; Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time)); }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float s = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, s), new Keyframe(timeEnd, valueEnd, s, 0));
        }

        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            // Outside the keys this always clamps to the first or last value. Unity does the same
            // by default, but it can change that through preWrapMode and postWrapMode, which this
            // stub lacks.
            if (time <= _keys[0].time) return _keys[0].value;
            int last = _keys.Length - 1;
            if (time >= _keys[last].time) return _keys[last].value;
            int i = 0;
            while (time > _keys[i + 1].time) i++;
            Keyframe a = _keys[i], b = _keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
            if (float.IsInfinity(m0) || float.IsInfinity(m1)) return a.value;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * m0 + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * m1;
        }
    }
}
