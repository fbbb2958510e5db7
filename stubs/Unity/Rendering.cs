// Stand-in for the Unity engine (UnityEngine): cameras, textures, materials with their texture slots,
// renderers, line renderers, audio sources and canvases. They only hold their values; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureDescriptor(int width, int height) { this.width = width; this.height = height; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(RenderTextureDescriptor desc) { width = desc.width; height = desc.height; }
        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor(width, height);
        public bool Create() => true;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
        // Every shader name is taken as built into the player.
        public static Shader Find(string name)
        {
            if (!_shaders.TryGetValue(name, out var s)) _shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        public Shader shader { get; set; }
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
        }
        /// <summary>
        /// Lists only names given to SetTexture, where Unity lists every texture property the
        /// shader declares.
        /// </summary>
        public string[] GetTexturePropertyNames() => _textures.Keys.ToArray();
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        // A copy both ways, as in Unity.
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        /// <summary>
        /// Unlike Unity, whose getter gives this renderer its own copy of the first material, this
        /// stub returns the shared instance itself, so changes to it reach every renderer using it.
        /// </summary>
        public Material material { get => _materials.FirstOrDefault(); set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; } }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = { Vector3.zero, Vector3.forward };
        public int positionCount { get => _positions.Length; set => System.Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
    }

    public class AudioClip : Object
    {
        /// <summary>
        /// Only the name is kept: length, channels, frequency and stream are ignored, unlike Unity.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
    }

    public class AudioSource : Behaviour
    {
        public bool mute { get; set; }
        // Nothing is heard here.
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
    }

    public class AsyncOperation { }
}
