// Stand-in for the Unity engine's audio, lights, particles and renderers (UnityEngine,
// UnityEngine.Audio, UnityEngine.Rendering). Nothing is played or drawn: each keeps its state, so
// a run can read what a player would see and hear.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public class AudioClip : Object { }

    public class Material : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        private float m_rate = 10f;
        public bool isPlaying { get; private set; }
        public EmissionModule emission { get { return new EmissionModule { m_system = this }; } }
        public void Play() { isPlaying = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; }

        public struct EmissionModule
        {
            internal ParticleSystem m_system;
            public float rateOverTime { get { return m_system.m_rate; } set { m_system.m_rate = value; } }
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) { m_colors[name] = value; }
        public Color GetColor(string name) { return m_colors.TryGetValue(name, out Color c) ? c : default(Color); }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial;

        public void GetPropertyBlock(MaterialPropertyBlock dest) { Copy(m_block, dest); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { Copy(properties, m_block); }

        private static void Copy(MaterialPropertyBlock from, MaterialPropertyBlock to)
        {
            to.m_colors.Clear();
            foreach (var c in from.m_colors) to.m_colors[c.Key] = c.Value;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_points = new Vector3[2];
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f;

        public int positionCount
        {
            get { return m_points.Length; }
            set { System.Array.Resize(ref m_points, value); }
        }

        public void SetPosition(int index, Vector3 position) { m_points[index] = position; }
        public Vector3 GetPosition(int index) { return m_points[index]; }
    }
}
