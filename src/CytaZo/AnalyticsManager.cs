using System;
using R3;
using UnityEngine;

namespace CytaZo
{
    /// <summary>
    /// Holds the user's analytics choice, from the consent window and from the settings toggle,
    /// and keeps it in PlayerPrefs so the next start knows it.
    /// </summary>
    public class AnalyticsManager : MonoBehaviour
    {
        /// <summary>
        /// The current choice; false until the user opts in.
        /// </summary>
        public static readonly BehaviorSubject<bool> AnalyticsOptIn = new(false);

        private IDisposable _subscriptions;

        private void Awake()
        {
            AnalyticsOptIn.OnNext(PlayerPrefs.GetInt(PlayerPrefKeys.AnalyticsOptIn, 0) == 1);
        }

        private void OnEnable()
        {
            _subscriptions = Disposable.Combine(
                SettingsPanel.OnAnalyticsToggleChanged.Subscribe(optIn => AnalyticsOptIn.OnNext(optIn)),
                // The first value is the one just loaded, so only real changes are written.
                AnalyticsOptIn.DistinctUntilChanged().Skip(1).Subscribe(optIn =>
                {
                    Debug.Log($"Analytics opt-in set to {optIn}");
                    PlayerPrefs.SetInt(PlayerPrefKeys.AnalyticsOptIn, optIn ? 1 : 0);
                    PlayerPrefs.Save();
                }));
        }

        private void OnDisable()
        {
            _subscriptions?.Dispose();
        }
    }
}
