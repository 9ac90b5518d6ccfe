// Stands for Unity's rendering and audio parts: Camera, Texture, Texture2D, RenderTexture,
// Renderer, Material, MaterialPropertyBlock, Sprite, AudioClip, AudioSource and TextAsset. They
// hold the values the scripts set and read; nothing is drawn and no sound is played
// (AudioSource.PlayOneShot logs the clip).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public int depth { get; set; }

        /// <summary>Frees the (here imaginary) GPU surface; the object stays usable, as in Unity.</summary>
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        internal Sprite(Texture2D texture) => this.texture = texture;

        public Texture2D texture { get; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Vector2> _textureOffsets = new();

        public Material(Material source)
        {
            name = source.name;
            _textureOffsets = new Dictionary<string, Vector2>(source._textureOffsets);
        }

        public void SetTextureOffset(string name, Vector2 value) => _textureOffsets[name] = value;
        public Vector2 GetTextureOffset(string name) => _textureOffsets.TryGetValue(name, out var o) ? o : Vector2.zero;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new();

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : default;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            foreach (var kv in other._colors) _colors[kv.Key] = kv.Value;
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private readonly MaterialPropertyBlock _block = new();

        public bool enabled { get; set; } = true;

        /// <summary>This renderer's own materials (a copy of the array, as in Unity).</summary>
        public Material[] materials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block.CopyFrom(properties);
    }

    public sealed class AudioClip : Object
    {
        internal AudioClip() { }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogError("PlayOneShot was called with a null AudioClip.");
                return;
            }
            Debug.Log($"AudioSource '{name}' plays clip '{clip.name}'");
        }
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) => this.text = text;

        public string text { get; internal set; }
        public byte[] bytes { get; internal set; }
    }
}
