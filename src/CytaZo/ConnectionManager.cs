/*
 * Switches between two child objects, the one holding an OpenXrOscClient and the one holding an
 * OpenGloveManager, based on a static reactive mode value. Awake finds both children. OnEnable
 * seeds the mode from PlayerPrefs or the build type, then subscribes so that each distinct mode
 * activates the matching child, deactivates the other and saves the mode back. SetConnectionMode,
 * which also handles SettingsPanel.OnConnectionModeChanged, writes the same static property, so
 * any writer drives the switch.
 */
using System;
using R3;
using UnityEngine;

namespace CytaZo
{
    public enum ConnectionMode
    {
        OPENXR,
        STEAMVR
    }

    public class ConnectionManager : MonoBehaviour
    {
        public const ConnectionMode DEFAULT_CONNECTION_MODE = ConnectionMode.OPENXR;
        /// <summary>
        /// Static, so every instance shares the mode, and the value persists while the component is
        /// disabled.
        /// </summary>
        public static readonly ReactiveProperty<ConnectionMode> CurrentConnectionMode =
            new(ConnectionMode.OPENXR);

        private IDisposable _subscription;
        private GameObject _openXrManager;
        private GameObject _steamVrManager;

        public void SetConnectionMode(ConnectionMode mode)
        {
            CurrentConnectionMode.Value = mode;
        }

        /// <summary>
        /// Throws if either child is missing, so the SetActive calls in the subscription can rely
        /// on both references.
        /// </summary>
        public void Awake()
        {
            // includeInactive is true because at most one of the two children is active at a time.
            _openXrManager = GetComponentInChildren<OpenXrOscClient>(true)?.gameObject;
            if (_openXrManager == null)
                throw new MissingComponentException("OpenXrOscClient not found in children.");

            _steamVrManager = GetComponentInChildren<OpenGloveManager>(true)?.gameObject;
            if (_steamVrManager == null)
                throw new MissingComponentException("OpenGloveManager not found in children.");
        }

        private void OnEnable()
        {
            // A saved choice wins over the build default, and the stored int is cast straight back
            // to the enum.
            if (!PlayerPrefs.HasKey(PlayerPrefKeys.ConnectionType))
            {
                var defaultConnectionMode = GetDefaultConnectionMode();
                Debug.Log($"ConnectionMode not set in PlayerPrefs. Using build default {defaultConnectionMode}");
                CurrentConnectionMode.Value = defaultConnectionMode;
            }
            else
                CurrentConnectionMode.Value = (ConnectionMode)PlayerPrefs.GetInt(PlayerPrefKeys.ConnectionType);

            SettingsPanel.OnConnectionModeChanged += SetConnectionMode;
            // R3's ReactiveProperty sends its current value on subscribe, so the mode chosen above
            // is applied at once. DistinctUntilChanged drops repeated writes of the same mode.
            _subscription = CurrentConnectionMode
                .DistinctUntilChanged()
                .Subscribe((mode) =>
                {
                    Debug.Log($"ConnectionMode set to: {CurrentConnectionMode.Value}");
                    _openXrManager.SetActive(mode == ConnectionMode.OPENXR);
                    _steamVrManager.SetActive(mode == ConnectionMode.STEAMVR);
                    PlayerPrefs.SetInt(PlayerPrefKeys.ConnectionType, (int)mode);
                });
        }

        private void OnDisable()
        {
            SettingsPanel.OnConnectionModeChanged -= SetConnectionMode;
            // This stops only this instance from reacting; the static mode keeps its last value.
            _subscription.Dispose();
        }

        private ConnectionMode GetDefaultConnectionMode()
        {
            // For example, an XR_TRAIN build defaults to OPENXR, while DEFAULT, STEAM_VR and
            // XR_GAME default to STEAMVR; any other build type throws.
            return FeatureFlagsManager.BuildType switch
            {
                BuildType.STEAM_VR or BuildType.XR_GAME or BuildType.DEFAULT =>
                    ConnectionMode.STEAMVR,
                BuildType.XR_TRAIN => ConnectionMode.OPENXR,
                _ => throw new Exception($"Unexpected build type {FeatureFlagsManager.BuildType}")
            };
        }
    }
}
