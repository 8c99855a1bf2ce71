// Stand-in for the engine's 2D physics (UnityEngine.Collider2D, CircleCollider2D, BoxCollider2D, PhysicsMaterial2D, Collision2D): plain, enough to play a match.
namespace UnityEngine
{
    public class PhysicsMaterial2D : Object
    {
        public float bounciness;
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;
        public PhysicsMaterial2D sharedMaterial;

        internal Rigidbody2D Body => GetComponent<Rigidbody2D>();
        internal Vector2 Center => transform.position;
        internal float Bounce => sharedMaterial != null ? sharedMaterial.bounciness : 0f;
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        internal float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)); }
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        internal Vector2 HalfSize
        {
            // Boxes stay axis-aligned here and ignore the transform's rotation, unlike Unity,
            // where a box collider turns with its transform.
            get { Vector3 s = transform.lossyScale; return new Vector2(size.x * Mathf.Abs(s.x), size.y * Mathf.Abs(s.y)) * 0.5f; }
        }
    }

    public class Collision2D
    {
        public Collider2D collider { get; }
        public GameObject gameObject => collider.gameObject;
        public Vector2 relativeVelocity { get; }

        internal Collision2D(Collider2D other, Vector2 relativeVelocity) { collider = other; this.relativeVelocity = relativeVelocity; }
    }
}
