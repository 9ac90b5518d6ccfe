/*
 * Builds the top bar: a logo plus Save, Load, Reconnect and Settings buttons, whose clicks raise
 * static events or open the settings panel. Save and Load first open a native file dialog and pass
 * only a chosen path onward. Layout changes feed HandleCollapsableElements, which picks one of
 * three collapse states from measured widths. SetCollapseState then applies that choice by hiding
 * button labels or the logo. The Save button follows MLModelDLL.ModelsChanged until Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    public class ScreenHeader : ScreenWrapper
    {
        public static event Action<string> SaveModel;

        public static event Action<string> LoadModel;

        public static event Action ResetConnections;

        private enum CollapseState
        {
            EXPANDED,
            BUTTONS_COLLAPSED,
            LOGO_COLLAPSED
        }

        /// <summary>
        /// Starts as EXPANDED, matching the labels and logo as first built, so the first call
        /// changes the display only when another state is chosen.
        /// </summary>
        private CollapseState _collapseState = CollapseState.EXPANDED;

        private readonly VisualElement _logoContainer;
        private readonly VisualElement _buttonContainer;
        private readonly UiButton _saveModelButton;
        private readonly UiButton _loadModelButton;
        private readonly List<UiButton> _buttons = new List<UiButton>();

        /// <summary>
        /// Extra width added to both button totals when deciding whether labels fit.
        /// </summary>
        private readonly float _collapseButtonOffset = 260.0f;

        private readonly string _defaultModelPath = Application.persistentDataPath;
        private readonly string _modelExtension = "dat";
        private readonly string _defaultSaveFileName = "BINDING_DATA";

        public ScreenHeader()
        {
            AddToClassList("header");

            _logoContainer = ElementFactory.Create<VisualElement>("logo-container");
            var logo = ElementFactory.Create<VisualElement>("logo");
            _logoContainer.Add(logo);
            _content.Add(_logoContainer);

            _buttonContainer = ElementFactory.Create<VisualElement>("header-button-container", "flex-end");

            _saveModelButton = new UiButton(LocalizeText.Get("Save"), OpenSaveDirectoryBrowser, "icon-save");
            _buttons.Add(_saveModelButton);
            _loadModelButton = new UiButton(LocalizeText.Get("Load"), OpenLoadFileBrowser, "icon-load");
            _buttons.Add(_loadModelButton);

            // Reconnect only raises ResetConnections, and Settings calls
            // SettingsPanel.SetOpenSettings with true. Both are null-conditional, so no subscriber
            // is required.
            var resetConnectionsButton = new UiButton(LocalizeText.Get("Reconnect"), () => ResetConnections?.Invoke(), "icon-reconnect");
            _buttons.Add(resetConnectionsButton);

            var openSettingsButton = new UiButton(LocalizeText.Get("Settings"), () => SettingsPanel.SetOpenSettings?.Invoke(true), "icon-settings");
            _buttons.Add(openSettingsButton);

            foreach (UiButton button in _buttons)
            {
                button.AddToClassList("header-button-spacing");
                _buttonContainer.Add(button);
            }
            _content.Add(_buttonContainer);

            // Save starts disabled when no model exists yet; after that, ModelsChanged sets it
            // directly.
            if (MLModelDLL.GetModelList().Length == 0)
            {
                SetSaveEnabled(false);
            }
            MLModelDLL.ModelsChanged += SetSaveEnabled;

            RegisterCallback<GeometryChangedEvent>(OnGeometryChange);
            HandleCollapsableElements();
        }

        public void SetButtonsVisibility(bool isVisible)
        {
            _buttonContainer.SetDisplay(isVisible);

            // Needs a brief delay for the layout to update.
            if (isVisible)
            {
                // The delay is one frame at the target rate, using integer division: a target of
                // 60 gives 16 ms.
                schedule.Execute(() => HandleCollapsableElements()).ExecuteLater(1000 / Application.targetFrameRate);
            }
        }

        private void OpenSaveDirectoryBrowser()
        {
            // Steal the focus from the currently selected element in case it's a text field. Saving the model gives focus to the default OnScreenKeyboard input.
            focusController.focusedElement.Blur();

            // An empty or null path raises no SaveModel event and is only logged.
            string path = SFB.StandaloneFileBrowser.SaveFilePanel(LocalizeText.Get("Save Model"), _defaultModelPath, _defaultSaveFileName, _modelExtension);

            if (!string.IsNullOrEmpty(path))
            {
                Debug.Log($"Save file path: {path}");
                SaveModel?.Invoke(path);
            }
            else
            {
                Debug.Log("No save path selected.");
            }
        }

        private void OpenLoadFileBrowser()
        {
            // Steal the focus from the currently selected element in case it's a text field. Opening the model gives focus to the default OnScreenKeyboard input.
            focusController.focusedElement.Blur();

            string[] paths = SFB.StandaloneFileBrowser.OpenFilePanel(LocalizeText.Get("Load Model"), _defaultModelPath, _modelExtension, false);

            // With multiselect off, only the first path is used. The try block logs exceptions
            // thrown by LoadModel handlers instead of letting them escape the click callback.
            if (paths.Length > 0 && !string.IsNullOrEmpty(paths[0]))
            {
                try
                {
                    string path = paths[0];
                    Debug.Log($"Load file path: {path}");
                    LoadModel?.Invoke(path);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Exception: {ex}");
                }
            }
            else
            {
                Debug.Log("No load path selected.");
            }
        }

        private void SetSaveEnabled(bool value)
        {
            _saveModelButton.SetEnabled(value);
        }

        private void HandleCollapsableElements()
        {
            // Both totals start from the fixed offset and add each button's own width. For
            // example, four buttons at 120 expanded and 40 collapsed give 740 and 420.
            float expandedWidth = _collapseButtonOffset;
            float collapsedWidth = _collapseButtonOffset;
            foreach (var button in _buttons)
            {
                expandedWidth += button.ExpandedWidth;
                collapsedWidth += button.CollapsedWidth;
            }

            // Labels stay only when the button container is at least the expanded total.
            // Otherwise, with a logo minimum of 200, a header 700 wide fits 420 + 200 and
            // collapses labels only, while one 600 wide also hides the logo.
            if (_buttonContainer.resolvedStyle.width < expandedWidth)
            {
                SetCollapseState(collapsedWidth + _logoContainer.resolvedStyle.minWidth.value <= resolvedStyle.width ? CollapseState.BUTTONS_COLLAPSED : CollapseState.LOGO_COLLAPSED);
            }
            else
            {
                SetCollapseState(CollapseState.EXPANDED);
            }
        }

        private void SetCollapseState(CollapseState state)
        {
            // The early return keeps repeated geometry events from reapplying the same display and
            // class changes.
            if (_collapseState == state)
            {
                return;
            }

            _collapseState = state;

            bool showLabel = state == CollapseState.EXPANDED;
            bool showLogo = state != CollapseState.LOGO_COLLAPSED;

            foreach (var button in _buttons)
            {
                button.SetLabelDisplay(showLabel);
            }
            _logoContainer.SetDisplay(showLogo);

            // Without the logo the buttons spread out with space-around. With it they pack to the
            // end, using the class the container was created with.
            _buttonContainer.EnableInClassList("space-around", !showLogo);
            _buttonContainer.EnableInClassList("flex-end", showLogo);
        }

        private void OnGeometryChange(GeometryChangedEvent evt)
        {
            HandleCollapsableElements();
        }

        /// <summary>
        /// Overrides the base Dispose, so the detach handler runs it too.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            MLModelDLL.ModelsChanged -= SetSaveEnabled;
            UnregisterCallback<GeometryChangedEvent>(OnGeometryChange);
        }
    }
}
