/*
 * Builds the per-hand calibration panel: a demonstration video, localized instructions, and a
 * button that swaps places with a progress bar while calibration runs. A click raises the shared
 * static StartCalibration with this panel's Glove, and the owner reports progress back through
 * UpdateCalibrationDisplay. Detaching from the panel disposes the element, which drops the click
 * handler and the video subscription, so a detached instance no longer reacts to clicks.
 */
using System;
using JetBrains.Annotations;
using R3;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class CalibrationContent : VisualElement, IDisposable
    {
        public ProfileGlove Glove { get; set; }

        /// <summary>
        /// Static, so one handler serves every panel. Each click passes the Glove property, which
        /// has to be set before the user presses the button.
        /// </summary>
        public static Action<ProfileGlove> StartCalibration;

        private readonly VisualElement _calibrationIndicator;
        private readonly Button _calibrationButton;
        private readonly ProgressBar _progressBar;

        private readonly VisualElement _calibrationVideo;

        private const string CalibrateLabel = "Calibrate";
        private const string RecalibrateLabel = "Recalibrate";
        private const string CancelLabel = "Cancel";

        private const string CalibrationInstructions =
            "Move your fingers through their full range of motion, making sure to reach their extremes. Make sure you roll your thumb across your palm and out.";

        private readonly IDisposable _calibrationVideoReady;

        public CalibrationContent(Handedness h)
        {
            AddToClassList("calibration-content");

            _calibrationVideo = ElementFactory.Create(new[] { "calibration-video" });
            // Take(1) applies only the first render texture published. The subscription is kept so
            // Dispose can cancel it if the video is never ready.
            _calibrationVideoReady = CalibrationVideoManager.Ready.Take(1).Subscribe(renderTexture =>
            {
                _calibrationVideo.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(renderTexture));
            });
            if (h == Handedness.LEFT)
            {
                // The left-hand panel mirrors the video through the flipped USS class.
                _calibrationVideo.AddToClassList("flipped");
            }

            Add(_calibrationVideo);

            var calibratingInstructions = ElementFactory.Create<Label>(new[] { "ss-label", "calibration-text" });
            calibratingInstructions.text = LocalizeText.Get(CalibrationInstructions);
            calibratingInstructions.style.whiteSpace = WhiteSpace.Normal;
            calibratingInstructions.style.overflow = Overflow.Hidden;
            Add(calibratingInstructions);

            _calibrationIndicator = ElementFactory.Create(new[] { "calibration-button-container" });
            Add(_calibrationIndicator);

            _calibrationButton = ElementFactory.Create<Button>(new[] { "ss-button", "bordered-box", "calibration-button" });
            _calibrationButton.text = LocalizeText.Get(CalibrateLabel);
            _calibrationButton.style.fontSize = Utils.GetFontSize(Utils.FONT_SIZE.MEDIUM);
            _calibrationButton.clicked += OnClick;
            // The key includes the handedness, so the left and right panels keep separate
            // persisted view data. GetButtonViewDataKey is public so other code can build the same
            // key.
            _calibrationButton.viewDataKey = GetButtonViewDataKey(h);
            _calibrationIndicator.Add(_calibrationButton);

            _progressBar = ElementFactory.Create<ProgressBar>(new[] { "bordered-box", "ss-progress" });
            _progressBar.value = 0;
            // The bar starts hidden and appears only once UpdateCalibrationDisplay reports
            // Calibrating.
            _progressBar.SetDisplay(false);
            _calibrationIndicator.Add(_progressBar);

            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        private void OnClick()
        {
            StartCalibration?.Invoke(Glove);
        }

        /// <summary>
        /// After each call exactly one of the button or the progress bar is visible. Calibrating
        /// shows the bar at calibration.Progress, the other two known states show the button
        /// labelled Calibrate or Recalibrate, and any other status throws.
        /// </summary>
        public void UpdateCalibrationDisplay(Calibration calibration)
        {
            switch (calibration.Status)
            {
                case CalibrationStatus.Uncalibrated:
                    _progressBar.SetDisplay(false);
                    _calibrationButton.SetDisplay(true);
                    _calibrationButton.text = LocalizeText.Get(CalibrateLabel);
                    break;
                case CalibrationStatus.Calibrating:
                    _calibrationButton.SetDisplay(false);

                    _progressBar.SetDisplay(true);
                    _progressBar.value = calibration.Progress;
                    break;
                case CalibrationStatus.Calibrated:
                    _progressBar.SetDisplay(false);
                    _calibrationButton.SetDisplay(true);
                    _calibrationButton.text = LocalizeText.Get(RecalibrateLabel);
                    break;
                default:
                    throw new Exception("Unexpected Calibration Status: " + calibration.Status);
            }
        }

        public void Dispose()
        {
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            _calibrationButton.clicked -= OnClick;

            _calibrationVideoReady?.Dispose();

            GC.SuppressFinalize(this);
        }

        public static string GetButtonViewDataKey(Handedness h)
        {
            // For example, Handedness.LEFT gives CalibrationButton-LEFT.
            return $"CalibrationButton-{h}";
        }
    }
}
