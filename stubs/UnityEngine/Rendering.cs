// Stands for Unity's rendering and audio parts the scripts touch: Camera, RenderTexture, Renderer,
// Material, MaterialPropertyBlock, Sprite, AudioClip, AudioSource and TextAsset. Nothing is drawn
// and no sound is played (AudioSource.PlayOneShot logs the clip).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
    }

    public class RenderTexture : Object
    {
        public RenderTexture(int width, int height, int depth) { }

        /// <summary>Frees the (here imaginary) GPU surface; the object stays usable, as in Unity.</summary>
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        internal Sprite() { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Vector2> _textureOffsets = new();

        public void SetTextureOffset(string name, Vector2 value) => _textureOffsets[name] = value;
        public Vector2 GetTextureOffset(string name) => _textureOffsets.TryGetValue(name, out var o) ? o : Vector2.zero;
    }

    // Nothing reads the colors: nothing is drawn.
    public sealed class MaterialPropertyBlock
    {
        public void SetColor(string name, Color value) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; } = true;

        /// <summary>A new array each call, as in Unity; nothing gives a renderer materials here, so it is empty.</summary>
        public Material[] materials => new Material[0];

        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public sealed class AudioClip : Object
    {
        internal AudioClip() { }
    }

    public sealed class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip)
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
        public TextAsset(string text) => this.text = text;

        public string text { get; }
    }
}
