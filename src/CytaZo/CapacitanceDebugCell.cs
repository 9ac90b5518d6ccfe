/*
 * Sizes a debug sphere so that its volume grows linearly with a hit count. It tints the sphere
 * through a per-renderer property block, which leaves the shared material untouched.
 */
using System;
using JetBrains.Annotations;
using LogExtension;
using R3;
using UnityEngine;

namespace CytaZo
{
    [RequireComponent(typeof(Renderer))]
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class CapacitanceDebugCell : MonoBehaviour
    {
        [SerializeField] private int _count;

        private Renderer _renderer;
        private MaterialPropertyBlock _propBlock;

        /// <summary>
        /// Volume of one sphere of radius 0.0007, since 4.1887903 is 4/3 pi.
        /// </summary>
        private static readonly float SphereVolume = 4.1887903f * Mathf.Pow(0.0007f, 3);

        private void Awake()
        {
            UpdateScale();
        }

        private void OnValidate()
        {
            if (!Application.isPlaying)
            {
                UpdateScale();
            }
        }

        public void IncrementCount()
        {
            _count++;

            UpdateScale();
        }

        private void UpdateScale()
        {
            // Volume = 4/3 pi r^3
            // T = 3V / 4pi

            // Sigma VSum = (4/3 pi) * T * n
            var volume = SphereVolume * _count;

            // The radius is the cube root of 3V/4pi, which works out to 0.0007 times the cube root
            // of the count. A count of 8 gives 0.0014, and a count of 0 is clamped back up to
            // 0.0007.
            var desiredCellRadius = Mathf.Max(0.0007f, (float) Math.Pow(3 * volume / (4 * Math.PI), 1 / 3d));
            transform.localScale = desiredCellRadius * Vector3.one;
        }

        public void SetColor(Color c)
        {
            // The renderer and block are fetched lazily on the first call and reused after that.
            if (_renderer == null)
            {
                _renderer = GetComponent<Renderer>();
                _propBlock = new MaterialPropertyBlock();
            }

            _renderer.GetPropertyBlock(_propBlock);
            _propBlock.SetColor("_Color", c);
            _renderer.SetPropertyBlock(_propBlock);
        }
    }
}
