// Stand-in for the engine's rectangle (UnityEngine.Rect): position (min corner) and size.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;

        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;

        /// <summary>
        /// Uses ==, so a NaN field makes a rect unequal to itself, unlike Unity, which compares
        /// with float.Equals.
        /// </summary>
        public bool Equals(Rect o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => $"(x:{x.ToString("F2", Mathf.Inv)}, y:{y.ToString("F2", Mathf.Inv)}, width:{width.ToString("F2", Mathf.Inv)}, height:{height.ToString("F2", Mathf.Inv)})";
    }
}
