// Stand-in for the engine's 2D physics (UnityEngine.Rigidbody2D, ForceMode2D): plain, enough to play a match.
namespace UnityEngine
{
    public enum ForceMode2D { Force = 0, Impulse = 1 }

    public class Rigidbody2D : Component
    {
        public float mass = 1f;
        public float linearDamping;
        public Vector2 linearVelocity;
        public float angularVelocity;
        internal float sleepTime;

        public Vector2 position => transform.position;

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            float m = Mathf.Max(mass, 0.0001f);
            linearVelocity += mode == ForceMode2D.Impulse ? force / m : force / m * Time.fixedDeltaTime;
            sleepTime = 0;
        }
    }
}
