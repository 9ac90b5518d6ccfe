/*
 * Holds static R3 subjects for the VMC streaming enabled flag and port, shared by all instances
 * and their subscribers.
 */
using System;
using R3;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    ///     Component for VMC streaming settings
    /// </summary>
    public class VmcStreamingSettings : VisualElement, IDisposable
    {
        /// <summary>
        /// A Subject does not replay values, so subscribers added later miss anything published
        /// before they subscribed.
        /// </summary>
        public static Subject<bool> IsEnabled = new();
        public static Subject<int> Port = new();

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            GC.SuppressFinalize(this);
        }
    }
}
