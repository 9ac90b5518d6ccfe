using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// Runs the menu flow on the document's root: the EULA until it is acknowledged, the early
    /// access notice right after it in builds that flag it, the analytics consent until it is
    /// answered, then the main screen. The header stays at the top throughout, with its buttons
    /// hidden while a first-run window is up.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class MainScreen : MonoBehaviour
    {
        /// <summary>
        /// CalibrationManager's state, which the profile panels show. Set by the start.
        /// </summary>
        public ICalibrationState CalibrationState;

        private VisualElement _root;
        private ScreenHeader _header;
        private SettingsPanel _settingsPanel;
        private Action _disposeWindow;

        private void OnEnable()
        {
            EulaWindow.OnContinue += OnMenuStateFinished;
            EarlyAccess.OnContinue += OnMenuStateFinished;
            AnalyticsConsent.OnAcknowledged += OnMenuStateFinished;
        }

        private void OnDisable()
        {
            EulaWindow.OnContinue -= OnMenuStateFinished;
            EarlyAccess.OnContinue -= OnMenuStateFinished;
            AnalyticsConsent.OnAcknowledged -= OnMenuStateFinished;
        }

        /// <summary>
        /// Built in Start, once the start has handed in CalibrationState.
        /// </summary>
        private void Start()
        {
            _root = GetComponent<UIDocument>().rootVisualElement;
            _root.AddToClassList("main-screen");

            _header = new ScreenHeader();
            _root.Add(_header);

            if (PlayerPrefs.GetInt(PlayerPrefKeys.AcknowledgedEULA, 0) != 1)
            {
                ShowWindow(MenuState.EULA);
            }
            else
            {
                ShowAnalyticsOrMainScreen();
            }
        }

        private void OnMenuStateFinished(MenuState finished)
        {
            Debug.Log($"Menu step {finished} finished");
            _disposeWindow?.Invoke();
            _disposeWindow = null;

            switch (finished)
            {
                case MenuState.EULA when FeatureFlagsManager.Flags.Value.EarlyAccess:
                    ShowWindow(MenuState.EARLY_ACCESS);
                    break;
                case MenuState.EULA:
                case MenuState.EARLY_ACCESS:
                    ShowAnalyticsOrMainScreen();
                    break;
                case MenuState.ANALYTICS:
                    ShowMainScreen();
                    break;
            }
        }

        private void ShowAnalyticsOrMainScreen()
        {
            if (PlayerPrefs.GetInt(PlayerPrefKeys.AcknowledgedAnalytics, 0) != 1)
            {
                ShowWindow(MenuState.ANALYTICS);
            }
            else
            {
                ShowMainScreen();
            }
        }

        /// <summary>
        /// EarlyAccess and AnalyticsConsent hide Dispose with new, so each window is disposed
        /// through its own type.
        /// </summary>
        private void ShowWindow(MenuState state)
        {
            Debug.Log($"Showing menu step {state}");
            _header.SetButtonsVisibility(false);
            WindowPanel window;
            switch (state)
            {
                case MenuState.EULA:
                    var eula = new EulaWindow(true);
                    _disposeWindow = eula.Dispose;
                    window = eula;
                    break;
                case MenuState.EARLY_ACCESS:
                    var earlyAccess = new EarlyAccess(true);
                    _disposeWindow = earlyAccess.Dispose;
                    window = earlyAccess;
                    break;
                case MenuState.ANALYTICS:
                    var analyticsConsent = new AnalyticsConsent(true);
                    _disposeWindow = analyticsConsent.Dispose;
                    window = analyticsConsent;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(state), state, null);
            }

            _root.Add(window);
        }

        private void ShowMainScreen()
        {
            Debug.Log("Showing main screen");
            _root.Add(new ProfileContainer(CalibrationState));
            _settingsPanel = new SettingsPanel();
            _root.Add(_settingsPanel);
            _header.SetButtonsVisibility(true);
        }

        private void OnDestroy()
        {
            _disposeWindow?.Invoke();
            _settingsPanel?.Dispose();
        }
    }
}
