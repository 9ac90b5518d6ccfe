/*
 * Scrolls one material texture's offset at a constant rate each frame, starting from the offset
 * the material already had.
 */
using UnityEngine;

public class ScrollingUVs : MonoBehaviour
{
    [SerializeField] private Vector2 _uvAnimationRate = new Vector2(0.0f, 0.1f);
    [SerializeField] private string _textureName = "_MainTex";
    [SerializeField] private int _materialIndex = 0;

    Vector2 _uvOffset = Vector2.zero;
    Renderer _renderer;
    Material _material;

    void Awake()
    {
        _renderer = GetComponent<Renderer>();
        // Reading Renderer.materials gives this renderer its own instances, so other objects
        // sharing the asset do not scroll.
        _material = _renderer.materials[_materialIndex];
        _uvOffset = _material.GetTextureOffset(_textureName);
    }

    void OnDestroy()
    {
        // The per-renderer copy made in Awake is this component's own.
        Destroy(_material);
    }

    void LateUpdate()
    {
        // Keeps advancing while the renderer is disabled; the default rate moves V by 1.0 every 10
        // seconds.
        _uvOffset += (_uvAnimationRate * Time.deltaTime);
        if (_renderer.enabled)
        {
            _material.SetTextureOffset(_textureName, _uvOffset);
        }
    }
}
