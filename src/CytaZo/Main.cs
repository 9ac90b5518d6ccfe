using System;
using System.Threading;
using UnityEngine;

namespace CytaZo
{
    /// <summary>
    /// The start: creates the components as the scene held them and sets them going. Objects whose
    /// fields must be filled before they wake are built inactive and activated afterwards.
    /// </summary>
    public class Main : MonoBehaviour
    {
        /// <summary>
        /// The main thread's context; a Post runs on the next frame.
        /// </summary>
        public static SynchronizationContext MainContext { get; private set; }

        /// <summary>
        /// Where SteamVR keeps its settings file; a host setting, handed to TrackerManager.
        /// </summary>
        [SerializeField] public string SteamVrSettingsPath;

        public static void RunOnMainThread(Action action)
        {
            MainContext.Post(_ => action(), null);
        }

        private void Awake()
        {
            MainContext = SynchronizationContext.Current;
            Application.targetFrameRate = 60;

            Create<AudioSource>("Audio").gameObject.AddComponent<AudioManager>();
            Create<FeatureFlagsManager>("FeatureFlags").Initialise();
            Create<AnalyticsManager>("Analytics");

            var bleObject = Inactive("Ble");
            var bleManager = bleObject.AddComponent<BleManager>();
            bleManager.LeftGlove = Glove(bleObject, Handedness.LEFT);
            bleManager.RightGlove = Glove(bleObject, Handedness.RIGHT);
            bleObject.SetActive(true);

            var gloves = Inactive("Gloves");
            gloves.AddComponent<GloveManager>()._bleManager = bleManager;
            gloves.SetActive(true);
            var calibrationManager = Create<CalibrationManager>("Calibration");
            Create<MLModelManager>("Model");

            var connection = Inactive("Connection");
            var openXr = Child(connection, "OpenXR");
            openXr.AddComponent<OpenXrOscClient>().Initialize(new BonePositions());
            var openGloves = Child(connection, "OpenGloves");
            var openGloveManager = openGloves.AddComponent<OpenGloveManager>();
            JsonUtility.FromJsonOverwrite(Resources.Load<TextAsset>("Settings/OpenGloveManager").text, openGloveManager);
            connection.AddComponent<ConnectionManager>();
            connection.SetActive(true);

            Create<OpenXrOscServer>("OpenXrServer");
            Create<OpenXrTrackerManager>("OpenXrTrackers");
            // The setter reads the file, so it is set once the manager is awake: one read.
            Create<TrackerManager>("SteamVrTrackers").ConfigPath = SteamVrSettingsPath;

            Create<Camera>("CalibrationVideo").gameObject.AddComponent<CalibrationVideoManager>();

            Create<MainScreen>("UI").CalibrationState = calibrationManager.CalibrateState;
        }

        private static T Create<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        private static GameObject Inactive(string name)
        {
            var gameObject = new GameObject(name);
            gameObject.SetActive(false);
            return gameObject;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        private static RealityDevice Glove(GameObject bleObject, Handedness handedness)
        {
            var device = Child(bleObject, handedness + "Glove").AddComponent<RealityDevice>();
            device.Handedness = handedness;
            return device;
        }
    }
}
