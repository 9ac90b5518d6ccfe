/*
 * Feeds each glove data frame to an OpenGloveLink for that frame's hand and publishes the links'
 * connection states through one static holder. While enabled it subscribes to the merged glove
 * frames and to the reset and calibration events; each frame becomes an InputData, chosen from a
 * touch preset or the computed sliders, and is written to a link created on the first frame for
 * that hand. Calibration events toggle a per-hand flag copied into every packet. Disabling tears
 * down subscriptions and links and returns both hands to the idle status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using R3;

namespace CytaZo
{
    public class OpenGloveManager : MonoBehaviour, IDisposable
    {
        public static readonly string DisconnectedPleaseCalibrateGlove = "Please Calibrate your Glove.";
        public static readonly string DisconnectedFailedToConnect = "Ensure SteamVR is Running and Press the Reconnect Button.";
        public static readonly string Connecting = "Connecting...";
        public static readonly ConnectionState IdleStatus = ConnectionState.Disconnected(DisconnectedPleaseCalibrateGlove);

        /// <summary>
        /// Static, so every manager instance and every subscriber shares the same two hand states;
        /// both hands start idle.
        /// </summary>
        private static readonly OpenGloveConnectionStatuses ConnectionStatuses = new(IdleStatus, IdleStatus);
        /// <summary>
        /// Exposes the holder only through its interface; the underlying behavior subject gives
        /// each new subscriber the current holder at once.
        /// </summary>
        public static readonly Observable<IOpenGloveConnectionStatuses> ConnectionStates = ConnectionStatuses.ConnectionStatusChanged.Select(x => (IOpenGloveConnectionStatuses)x);
        [SerializeField] private OpenGloveSliderSettings _sliderSettingsRevG;
        [SerializeField] private OpenGloveSliderSettings _sliderSettingsReality;
        /// <summary>
        /// Only LEFT and RIGHT entries exist, and SendToOpenGloves indexes this for every frame.
        /// </summary>
        private readonly Dictionary<Handedness, bool> _isCalibrating = new()
        {
            {Handedness.LEFT , false},
            {Handedness.RIGHT , false},
        };

        private AudioClip _calibrationStartSound;
        private AudioClip _calibrationEndSound;

        /// <summary>
        /// At most one link per hand; entries are created lazily by SendToOpenGloves and removed
        /// only by Dispose.
        /// </summary>
        private readonly Dictionary<Handedness, OpenGloveLink> _gloveInputLinks = new ();
        private readonly CompositeDisposable _subscriptions = new();

        [SerializeField] public SliderValues IndexTouchSliderValues;
        [SerializeField] public SliderValues PinkyTouchSliderValues;
        
        [Header("Input Data Display")]
        [SerializeField] [SuppressMessage("ReSharper", "NotAccessedField.Local")] private InputData _leftInputDataDisplay;
        [SerializeField] [SuppressMessage("ReSharper", "NotAccessedField.Local")] private InputData _rightInputDataDisplay;

        private void Awake()
        {
            _calibrationStartSound = AudioManager.GetOrLoadAudioClip("Sounds/CalibrationStart");
            _calibrationEndSound = AudioManager.GetOrLoadAudioClip("Sounds/CalibrationEnd");
        }

        private void OnEnable()
        {
            _subscriptions.Add(MLModelManager.GloveDataFrames.MergeGloveEmissions().Subscribe(df => SendToOpenGloves(df.ProfileGlove, df.Controller, df.Sliders)));
            ScreenHeader.ResetConnections += RestartOpenGloveLinks;
            TrackerDropdown.CalibrateStart += StartTrackerOffsetCalibration;
            TrackerDropdown.CalibrateEnd += StopTrackerOffsetCalibration;
        }

        private void SendToOpenGloves(ProfileGlove g, ControllerInputState c, SliderValues s)
        {
            var handedness = g.Handedness;
            // A hand gets a pipe connection only once a frame for it arrives.
            if (!_gloveInputLinks.ContainsKey(handedness)) CreateNewOpenGloveLink(handedness);
            var isCalibrating = _isCalibrating[handedness];
            
            // Priority order: a pressed pinky touch wins over a pressed pinch, and either replaces
            // the hand's sliders with the fixed preset values, but only while controller output is
            // not disabled; otherwise the sliders are converted with the settings for the glove
            // revision, and any revision other than REV_G or REALITY throws.
            InputData inputData = 
                (c.GetButtonState(ControllerButton.PINKY_TOUCH).IsPressed && !c.IsControllerOutputDisabled) ? 
                     new InputData(PinkyTouchSliderValues, isCalibrating) :
                (c.GetButtonState(ControllerButton.PINCH).IsPressed && !c.IsControllerOutputDisabled) ? 
                     new InputData(IndexTouchSliderValues, isCalibrating) : 
                g.Revision switch
                {
                    GloveRevision.REV_G => new InputData(s, c, _sliderSettingsRevG, isCalibrating, g.Revision) ,
                    GloveRevision.REALITY => new InputData(s, c, _sliderSettingsReality, isCalibrating, g.Revision) ,
                    _ => throw new NotImplementedException($"Unexpected revision {g.Revision}")
                };

            // These serialized fields only show the last packet per hand in the inspector under
            // the header above.
            if (g.Handedness == Handedness.LEFT)
                _leftInputDataDisplay = inputData;
            else _rightInputDataDisplay = inputData;

            _gloveInputLinks[handedness].Write(inputData);
        }

        private void StartTrackerOffsetCalibration(Handedness handedness)
        {
            Debug.Log($"Starting tracker offset calibration for {handedness}");
            AudioManager.PlayAudio.OnNext(_calibrationStartSound);
            // Each packet built for this hand carries true until the end event arrives.
            _isCalibrating[handedness] = true;
        }

        private void StopTrackerOffsetCalibration(Handedness handedness)
        {
            Debug.Log($"Stopping tracker offset calibration for {handedness}");
            AudioManager.PlayAudio.OnNext(_calibrationEndSound);
            _isCalibrating[handedness] = false;
        }

        private void OnDisable()
        {
            // The subscriptions are cleared, not disposed, so enabling again subscribes anew.
            Dispose();
        }

        private void CreateNewOpenGloveLink(Handedness h)
        {
            _gloveInputLinks[h] = new OpenGloveLink(h);
            // The link's status property replays its current value on subscribe, so the shared
            // holder at once shows the new link's state, normally Connecting.
            _subscriptions.Add(_gloveInputLinks[h].Status.Subscribe(status => ConnectionStatuses.SetConnectionStatus(h, status)));
        }

        public void Dispose()
        {
            // subscriptions
            _subscriptions.Clear();
            ScreenHeader.ResetConnections -= RestartOpenGloveLinks;
            TrackerDropdown.CalibrateStart -= StartTrackerOffsetCalibration;
            TrackerDropdown.CalibrateEnd -= StopTrackerOffsetCalibration;
            
            // link connections
            foreach (var h in new List<Handedness>(_gloveInputLinks.Keys))
            {
                _gloveInputLinks[h].Dispose();
                _gloveInputLinks.Remove(h);
            }
            // Emits one change covering both hands, including a hand that never had a link.
            ConnectionStatuses.SetStatuses(IdleStatus);
        }

        public void RestartOpenGloveLinks()
        {
            // Only restarts hands that already have links. Each old link's status subscription
            // ends with that link.
            foreach (var handedness in new List<Handedness>(_gloveInputLinks.Keys))
            {
                _gloveInputLinks[handedness].Dispose();
                CreateNewOpenGloveLink(handedness);
            }
        }
    }
}
