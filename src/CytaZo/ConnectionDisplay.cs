/*
 * Shows a connection status as an icon and a localized label, and every assignment to
 * ConnectionState reruns Update to restyle them. A disconnected state gets danger styling and a
 * visible label. Any other status gets enabled styling, a hidden label and a collapse class on the
 * container. Detaching from the panel disposes the element.
 */
using System;
using JetBrains.Annotations;
using LogExtension;
using UnityEngine.UIElements;

namespace CytaZo
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class ConnectionDisplay : VisualElement, IDisposable
    {
        public ConnectionState ConnectionState
        {
            get => _connectionState;
            set
            {
                _connectionState = value;
                Update();
            }
        }

        private ConnectionState _connectionState;

        private readonly VisualElement _icon;
        private readonly Label _status;

        private readonly IDisposable _stateSubscription;

        public ConnectionDisplay(ConnectionState connectionState, string iconClassName)
        {
            AddToClassList("status-container");

            _icon = ElementFactory.Create<VisualElement>(new[] { iconClassName, "connection-icon" });
            // DynamicColor hints that this element's color will change often, as the state flips
            // between danger and enabled.
            _icon.usageHints = UsageHints.DynamicColor;
            Add(_icon);

            _status = ElementFactory.Create<Label>(new[] { "ss-label", "flex-grow", "font-size-small" });
            _status.usageHints = UsageHints.DynamicColor;
            Add(_status);

            // Assigned only after both children exist, because the setter's Update call styles the
            // icon and the label.
            ConnectionState = connectionState;

            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void Update()
        {
            var isDisconnected = ConnectionState.CurrentState == ConnectionStatus.DISCONNECTED;

            EnableInClassList("collapse-connection-label", !isDisconnected);

            _icon.EnableInClassList("danger", isDisconnected);
            _icon.EnableInClassList("enabled", !isDisconnected);

            // The label shows only while disconnected.
            DisplayLabel(isDisconnected);
            _status.EnableInClassList("danger", isDisconnected);
            _status.EnableInClassList("enabled", !isDisconnected);
            // A null or empty message keeps the previous text, and a null localization result sets
            // the text to an empty string.
            if (!string.IsNullOrEmpty(ConnectionState.Message))
            {
                _status.text = LocalizeText.Get(ConnectionState.Message) ?? "";
            }
        }

        public void DisplayLabel(bool shouldShowLabel)
        {
            _status.SetDisplay(shouldShowLabel);
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            _stateSubscription?.Dispose();

            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);

            GC.SuppressFinalize(this);
        }
    }
}
