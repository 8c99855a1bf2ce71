// Stand-in for the engine's audio, line, particle, material and sprite objects: plain holders; what is played is logged.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object { }

    public class Sprite : Object { }

    public class Material : Object
    {
        public Material() { }
        public Material(Shader shader) { }
        public Material(Material source) { }
        /// <summary>
        /// Empty body: no material property is set.
        /// </summary>
        public void SetInt(string name, int value) { }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        /// <summary>
        /// Stays true until Stop even for a clip that is not looped, unlike the engine, which
        /// clears it when the clip ends.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            Report(clip, volume);
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale) => Report(oneShot, volume * volumeScale);

        public void Stop() => isPlaying = false;

        void Report(AudioClip c, float v)
        {
            Debug.Log($"[audio] {name} plays {(c != null ? c.name : "nothing")}{(loop ? " (loop)" : "")} at volume {v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}");
        }
    }

    public class ParticleSystem : Component
    {
        public void Play() => Debug.Log($"[particles] {name} plays");
    }

    public class LineRenderer : Component
    {
        readonly List<Vector3> positions = new List<Vector3>();
        public bool enabled = true;
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public int numCapVertices;
        public int sortingOrder;
        public Material material;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount
        {
            get => positions.Count;
            set { while (positions.Count < value) positions.Add(Vector3.zero); if (positions.Count > value) positions.RemoveRange(value, positions.Count - value); }
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { NotEqual = 6 }
}
