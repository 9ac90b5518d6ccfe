/*
 * Builds one hand's profile panel: a header of status indicators and a body that shows a connect
 * prompt, calibration content, or pose-binding and controller-output views. A glove stream
 * filtered to this hand rebuilds the body views whenever the glove changes. It then switches to a
 * combined stream of hand-engine, SteamVR-driver, BLE and feature-flag states, which drives the
 * status icons and prompt text. Calibration events for the current glove move the panel between
 * calibrate and bind modes and can open the articulation window. Each mode change is written into
 * a static subject shared by the left and right panels, and detaching the element disposes its
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R3;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
  public class ProfilePanel : VisualElement, IDisposable
  {
    /// <summary>
    /// Selects the body view: UNSET shows the connect text, CALIBRATE the calibration content, and
    /// BIND the binding and output views.
    /// </summary>
    public enum ProfileMode
    {
      UNSET,
      CALIBRATE,
      BIND,
    }

    /// <summary>
    /// Shared by every panel instance. Each panel writes only its own hand's entry, then re-emits
    /// the same dictionary object, so subscribers receive the mutated instance rather than a copy.
    /// </summary>
    public static BehaviorSubject<Dictionary<Handedness, ProfileMode>> LeftAndRightProfileModes =
    new(new Dictionary<Handedness, ProfileMode>
        {
          { Handedness.LEFT, ProfileMode.UNSET },
          { Handedness.RIGHT, ProfileMode.UNSET },
        });

    /// <summary>
    /// Holds both stream subscriptions made in the constructor so Dispose can end them together.
    /// </summary>
    private readonly CompositeDisposable _subscriptions = new();
    private readonly Label _title;
    private readonly VisualElement _headerContent;
    private readonly VisualElement _bodyContent;
    private readonly VisualElement _bindingAndOutput;
    private readonly CalibrationContent _calibrationContent;
    private readonly ICalibrationState _calibrationState;
    private readonly Handedness _handedness;
    /// <summary>
    /// Compared with == both to decide whether a new glove needs its views rebuilt and to filter
    /// calibration events down to this glove.
    /// </summary>
    private ProfileGlove _glove;
    /// <summary>
    /// Starts UNSET so that SetupUiMode picks calibrate or bind the first time a connected glove
    /// appears.
    /// </summary>
    private ProfileMode _mode = ProfileMode.UNSET;

    private readonly Label _connectionText;
    private UiButton _recalibrateButton;
    private UiButton _articulationCalibrationButton;
    private ArticulationProfileWindow _articulationProfileWindow;

    /// <summary>
    /// A single disconnected state for the BLE icon, reused on every update.
    /// </summary>
    public static readonly ConnectionState BLE_DISCONNECTED =
        ConnectionState.Disconnected("Glove Disconnected.");

    public ProfilePanel(
        Handedness handedness,
        Observable<ProfileGlove> glovesObservable,
        ICalibrationState calibrationState)
    {
      _handedness = handedness;
      _calibrationState = calibrationState;
      AddToClassList("panel");
      AddToClassList("profile-panel");

      _headerContent = ElementFactory.Create<VisualElement>(new string[] {"panel-header", "profile-panel-header", "space-between"});
      _title = ElementFactory.Create<Label>(new string[] {"panel-title" });
      _title.text = LocalizeText.Get($"{handedness} Glove") ?? "";

      _headerContent.Add(_title);

      var statusContainer = ElementFactory.Create(new string[] { "statuses-container" });
      ConnectionDisplay handEngineConnectionDisplay = new(ConnectionState.Disconnected(), "hand-engine-connection-icon");
      statusContainer.Add(handEngineConnectionDisplay);
      BatteryDisplay batteryDisplay = new(handedness);
      statusContainer.Add(batteryDisplay);
      var realityDivider = ElementFactory.Create(new string[] { "vertical-divider", "secondary-divider" });
      statusContainer.Add(realityDivider);
      ConnectionDisplay bleConnectionDisplay = new(ConnectionState.Disconnected(), "ble-connection-icon");
      statusContainer.Add(bleConnectionDisplay);

      var profileDivider = ElementFactory.Create(new string[] { "vertical-divider", "secondary-divider" });
      statusContainer.Add(profileDivider);

      ConnectionDisplay steamVrConnectionDisplay = new(ConnectionState.Disconnected(), "steamvr-connection-icon");
      statusContainer.Add(steamVrConnectionDisplay);

      _headerContent.Add(statusContainer);
      Add(_headerContent);

      var panelBorder = ElementFactory.Create<VisualElement>(new string[] { "panel-border" });
      _bodyContent = ElementFactory.Create<VisualElement>(new string[] {"panel-body"});

      _calibrationContent = new CalibrationContent(handedness);
      _bodyContent.Add(_calibrationContent);

      _bindingAndOutput = ElementFactory.Create<VisualElement>(new string[] { "binding-and-output" });
      _bodyContent.Add(_bindingAndOutput);

      _connectionText = ElementFactory.Create<Label>(new string[] { "flex-grow", "font-size-medium", "text-middle-center" });
      _connectionText.text = LocalizeText.Get(handedness == Handedness.LEFT ?
          HandEngineConnectionState.NoLeftGlove.Message : HandEngineConnectionState.NoRightGlove.Message);
      _bodyContent.Add(_connectionText);

      // Both content areas start hidden, so only the connect prompt shows until a mode is chosen.
      _calibrationContent.SetDisplay(false);
      _bindingAndOutput.SetDisplay(false);

      panelBorder.Add(_bodyContent);
      Add(panelBorder);

      // Drops calibration events for other gloves and sets the mode for the rest. The articulation
      // window opens only when calibration is done and no pose of this glove is captured yet.
      // Prepend(false) gives WithLatestFrom a value before any articulation state arrives. For
      // example, Calibrated with no captured poses gives true && !false = true. Any status other
      // than Calibrated gives false and closes the window.
      Observable.FromEvent<Calibration>(
          h => _calibrationState.OnStateChanged += h,
          h => _calibrationState.OnStateChanged -= h)
      .Where(x => x.ProfileGlove == _glove)
      .Do(HandleCalibrationStateChange)
      .Select(x => x.Status == CalibrationStatus.Calibrated)
      .WithLatestFrom(
        ArticulationState.State
          .Where(x => x.Item1.HasPoseState(_glove))
          .Select(x => x.Item1.GetPoseState(_glove).Any(p => p.State == PoseCaptureStatus.CAPTURED))
          .Prepend(false),
        (calibrated, isArticulationTrained) => calibrated && !isArticulationTrained)
      .Subscribe(shouldOpen => _articulationProfileWindow.SetIsOpen(shouldOpen))
      .AddTo(_subscriptions);

      // Lives in the closure across glove changes, so the previous chart can be removed before a
      // new one is added.
      CapacitancesBarChart capacitancesBarChart = null;

      // Do rebuilds the views for a new glove, and Select maps each glove to a combined connection
      // stream. Switch drops the previous glove's stream, so only the latest glove updates the
      // header.
      _subscriptions.Add(
          glovesObservable
          .Where(glove => glove.Handedness == _handedness)
          .Do(glove => {
            // When the same glove is emitted again, the rebuild is skipped and only the connection
            // stream is replaced.
            if (_glove != glove)
            {
              Debug.Log($"Regenenerating profile panel for ${glove}");
              _glove = glove;
              _calibrationContent.Glove = _glove;

              // Removes the previous glove's pose list, divider, controller output and viewport
              // before the new ones are built.
              _bindingAndOutput.Clear();

              var poseListView = new SelectedPoseList(_glove);
              _bindingAndOutput.Add(poseListView);

              var divider = ElementFactory.Create(new string[] { "horizontal-divider", "primary-divider" });
              _bindingAndOutput.Add(divider);

              var rightSideContainer = ElementFactory.Create(new string[] { "pose-list-and-controller" });
              if (glove.Handedness == Handedness.RIGHT)
              {
                rightSideContainer.AddToClassList("right-panel");
              }
              _bindingAndOutput.Add(rightSideContainer);

              var controllerOutputPanel = new ControllerOutputPanel(_glove);
              rightSideContainer.Add(controllerOutputPanel);

              var handViewport = new HandViewport(glove.Handedness, ViewportType.USER);
              rightSideContainer.Add(handViewport);

              var recalibrateContainer = ElementFactory.Create(new string[] { "recalibrate-container" });
              // Recalibrate only switches the mode to CALIBRATE. A later Calibrated event for this
              // glove switches it back to BIND.
              _recalibrateButton = new UiButton(LocalizeText.Get("Recalibrate"), () => SetUiMode(ProfileMode.CALIBRATE), "icon-calibrate", UiButton.ToggleMode.NO_TOGGLE, 0.75f);
              _recalibrateButton.AddToClassList("recalibrate-button");
              recalibrateContainer.Add(_recalibrateButton);

              // The previous glove's window goes with its views.
              _articulationProfileWindow?.RemoveFromHierarchy();
              _articulationProfileWindow = new ArticulationProfileWindow(_glove);
              _articulationProfileWindow.SetIsOpen(false);
              _bodyContent.Add(_articulationProfileWindow);
              _articulationProfileWindow.BringToFront();

              // The articulation button is added only outside studio glove mode. The window itself
              // is created either way, so the calibration stream can still open it.
              if (!FeatureFlagsManager.Flags.Value.StudioGloveMode)
              {
                _articulationCalibrationButton = new UiButton("Articulation", () => _articulationProfileWindow.SetIsOpen(true), "icon-calibrate", UiButton.ToggleMode.NO_TOGGLE, 0f);
                _articulationCalibrationButton.AddToClassList("recalibrate-button");
                recalibrateContainer.Add(_articulationCalibrationButton);
              }

              handViewport.Add(recalibrateContainer);

              // Only under the internal flag, the chart is added to the panel root rather than to
              // the body.
              if (FeatureFlagsManager.Flags.Value.Internal)
              {
                capacitancesBarChart?.RemoveFromHierarchy();
                capacitancesBarChart = new(glove);
                Add(capacitancesBarChart);
              }

              // Default gloves stand for no real device, so the panel stays on the connect prompt
              // instead of choosing calibrate or bind. The mode is set once the new views exist.
              if (_glove == ProfileGlove.LeftDefault || _glove == ProfileGlove.RightDefault)
              {
                SetUiMode(ProfileMode.UNSET);
              }
              else
              {
                SetupUiMode();
              }
            }
          })
          .Select(glove => Observable.CombineLatest(
                HandEngineConnectionState.ConnectionStatusUpdates(_glove),
                OpenGloveManager.ConnectionStates
                  .Select(x => x.GetConnectionStatus(_handedness)),
                BleManager.RealityGloves
                  .Select(x => x.Values.Where(x => x.Handedness == _handedness && x.IsPaired).Select(x => x.IsConnected).FirstOrDefault()),
                FeatureFlagsManager.Flags
                  .Select(x => x.StudioGloveMode),
                (handEngineConnectionState, openGloveConnection, isRealityConnected, isStudioGloveMode) => (handEngineConnectionState, openGloveConnection, isRealityConnected, isStudioGloveMode)))
          .Switch()
          .Subscribe(connections => {
            // A live hand-engine connection can only move the panel out of UNSET: SetupUiMode
            // returns early once a mode is chosen, so repeated updates never reset calibrate or
            // bind. Other branches change only the prompt text, not the mode.
            if (connections.handEngineConnectionState.IsConnected)
            {
              SetupUiMode();
            }
            else if (connections.isStudioGloveMode)
            {
              _connectionText.text = LocalizeText.Get(connections.handEngineConnectionState.Message);
            }
            else
            {
              _connectionText.text = LocalizeText.Get(
                  $"Please Connect a {_handedness.ToString().ToCapitalized()} Glove");
            }
            // The hand-engine icon shows only in studio glove mode, while the BLE icon shows only
            // outside it.
            handEngineConnectionDisplay.ConnectionState = connections.handEngineConnectionState;
            handEngineConnectionDisplay.SetDisplay(connections.isStudioGloveMode);

            // The battery and its divider need both conditions: not in studio glove mode and a
            // connected paired glove.
            batteryDisplay.SetDisplay(!connections.isStudioGloveMode && connections.isRealityConnected);
            realityDivider.SetDisplay(!connections.isStudioGloveMode && connections.isRealityConnected);

            bleConnectionDisplay.ConnectionState = connections.isRealityConnected ? ConnectionState.Connected() : BLE_DISCONNECTED;
            bleConnectionDisplay.SetDisplay(!connections.isStudioGloveMode);

            steamVrConnectionDisplay.ConnectionState = connections.openGloveConnection;

            // In studio glove mode the SteamVR label shows only when the hand engine is connected
            // but the driver is not. Otherwise it shows whenever the driver is disconnected.
            var showSteamVrLabel = connections.isStudioGloveMode ?
              connections.handEngineConnectionState.IsConnected && !connections.openGloveConnection.IsConnected :
              !connections.openGloveConnection.IsConnected;
            steamVrConnectionDisplay.DisplayLabel(showSteamVrLabel);
          }));

      // Detaching from the UI panel triggers Dispose, which ends both streams so they stop
      // touching detached elements.
      RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
    }

    /// <summary>
    /// Every status other than Calibrated puts the panel in CALIBRATE. The mode changes before the
    /// calibration content is updated with the event.
    /// </summary>
    private void HandleCalibrationStateChange(Calibration calibration)
    {
      SetUiMode(calibration.Status == CalibrationStatus.Calibrated ?
          ProfileMode.BIND :
          ProfileMode.CALIBRATE);

      _calibrationContent.UpdateCalibrationDisplay(calibration);
    }

    /// <summary>
    /// Acts only from UNSET, using the stored calibration state. A glove with no stored state, or
    /// one not yet Calibrated, goes to CALIBRATE.
    /// </summary>
    private void SetupUiMode()
    {
      if (_mode != ProfileMode.UNSET)
      {
        return;
      }

      var calibrated = _calibrationState.HasCalibrationState(_glove) &&
          _calibrationState.GetCalibrationState(_glove).Status == CalibrationStatus.Calibrated;

      SetUiMode(calibrated ? ProfileMode.BIND : ProfileMode.CALIBRATE);
    }

    /// <summary>
    /// A call with the current mode returns early, so the shared subject emits only on real
    /// changes. The steps run in order: set the field, update the shared dictionary, then toggle
    /// visibility.
    /// </summary>
    private void SetUiMode(ProfileMode mode)
    {
      if (_mode == mode)
      {
        return;
      }

      _mode = mode;
      var dict = LeftAndRightProfileModes.Value;
      dict[_handedness] = mode;
      LeftAndRightProfileModes.OnNext(dict);

      switch (mode)
      {
        case ProfileMode.UNSET:
          {
            _connectionText.SetDisplay(true);
            _bindingAndOutput.SetDisplay(false);
            _calibrationContent.SetDisplay(false);
            // The recalibrate button is visible only in BIND, since CALIBRATE already shows the
            // calibration content.
            _recalibrateButton.SetDisplay(false);
            break;
          }

        case ProfileMode.BIND:
          {
            _connectionText.SetDisplay(false);
            _bindingAndOutput.SetDisplay(true);
            _calibrationContent.SetDisplay(false);
            _recalibrateButton.SetDisplay(true);
            break;
          }

        case ProfileMode.CALIBRATE:
          {
            _connectionText.SetDisplay(false);
            _bindingAndOutput.SetDisplay(false);
            _calibrationContent.SetDisplay(true);
            _recalibrateButton.SetDisplay(false);
            break;
          }

        // Guards any ProfileMode value outside the three cases handled above.
        default: throw new Exception($"Unexpected profile mode: {mode}");
      }
    }

    protected void OnDetachFromPanel(DetachFromPanelEvent evt) => Dispose();

    /// <summary>
    /// Unregistering the detach callback means a later detach does not run Dispose again.
    /// SuppressFinalize matches the IDisposable pattern.
    /// </summary>
    public void Dispose()
    {
      _subscriptions?.Dispose();
      UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
      GC.SuppressFinalize(this);
    }
  }
}
