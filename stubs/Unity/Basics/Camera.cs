// Stand-in for the engine's camera (UnityEngine.Camera): orthographic only; screen <-> world through the camera's
// position, roll and orthographicSize (half the visible height) on the fixed 1080 x 1920 screen.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public bool orthographic = true;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;

        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float k = orthographicSize / (Screen.height / 2f);
            var local = new Vector3((p.x - Screen.width / 2f) * k, (p.y - Screen.height / 2f) * k, p.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float k = (Screen.height / 2f) / orthographicSize;
            return new Vector3(Screen.width / 2f + local.x * k, Screen.height / 2f + local.y * k, local.z);
        }
    }
}
