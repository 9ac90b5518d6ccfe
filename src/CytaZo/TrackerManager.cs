/*
 * Keeps the left and right tracker make in one static state and keeps it in step with a tracker
 * section inside a JSON settings file. On awake, on a reset event and when ConfigPath changes, the
 * file is read: valid values there replace the local ones, while a missing section or unparsable
 * values cause the local values to be written into the file. A user change from the dropdown
 * updates the state and writes it back. Every path sets a SteamVR status and raises
 * OnStateChanged, and any read, parse or write exception becomes the cannot-find-installation
 * status.
 */
using System;
using UnityEngine;
using Newtonsoft.Json.Linq;
using System.IO;

namespace CytaZo
{
    public class TrackerManager : MonoBehaviour
    {
        /// <summary>
        /// A static struct: every instance changes the same fields in place, while GetState and
        /// OnStateChanged hand out boxed copies that later changes don't affect.
        /// </summary>
        private static TrackerState s_state = new TrackerState(SteamVrStatus.Unset, TrackerMake.Tundra, TrackerMake.Tundra);

        private const string TrackerSettingsField = "cytazo_tracker_settings";
        
        private const string LeftHandTrackerField = "left_tracker_source";
        private const string RightHandTrackerField = "right_tracker_source";
        
        /// <summary>
        /// Default location; assigning ConfigPath re-reads the file at once.
        /// </summary>
        private string _configPath = @"C:\Program Files (x86)\Steam\config\steamvr.vrsettings";

        public static event Action<ITrackerState> OnStateChanged;
        public static ITrackerState GetState() => s_state;
        
        public string ConfigPath { get => _configPath; 
            set
            { 
                _configPath = value;
                ReadSettingsFromDiskAndOnFailWriteLocalSettingsToDisk(); 
            } 
        }

        private void SetTrackerState(Handedness h, TrackerMake t)
        {
            switch (h)
            {
                case Handedness.LEFT:
                    s_state.LeftTracker = t;
                    break;
                case Handedness.RIGHT:
                    s_state.RightTracker = t;
                    break;
                default:
                    throw new Exception($"Unexpected handedness: {h}");
            }
            // Any local change sets the restart-needed status before the file is written; if the
            // save then fails, HandleError replaces that status.
            s_state.SteamVrStatus = SteamVrStatus.PleaseRestartSteamVr;
            OnStateChanged?.Invoke(s_state);
            SaveToDisk();
        }
        
        private void Awake()
        {
            ReadSettingsFromDiskAndOnFailWriteLocalSettingsToDisk();
        }
        
        private void OnEnable()
        {
            TrackerDropdown.UserChangedTracker += SetTrackerState;
            ScreenHeader.ResetConnections += ReadSettingsFromDiskAndOnFailWriteLocalSettingsToDisk;
        }
        
        private void OnDisable()
        {
            TrackerDropdown.UserChangedTracker -= SetTrackerState;
            ScreenHeader.ResetConnections -= ReadSettingsFromDiskAndOnFailWriteLocalSettingsToDisk;
        }

        private void SaveToDisk()
        {
            try
            { 
                // Reading the file first keeps every other setting in it; only the tracker section
                // is rewritten.
                var configJson = ReadSettingsToJson();
                ApplyAndWriteToDisk(configJson);
            }
            catch (Exception e)
            {
                HandleError(e);
            }
        }

        private void ReadSettingsFromDiskAndOnFailWriteLocalSettingsToDisk()
        {
            try
            {
                var configJson = ReadSettingsToJson();

                // A missing tracker section counts as first use: the local state, Tundra for both
                // hands unless changed, is written and no parsing is tried.
                if (configJson[TrackerSettingsField] == null)
                {
                    s_state.SteamVrStatus = SteamVrStatus.PleaseRestartSteamVr;
                    OnStateChanged?.Invoke(s_state);
                    ApplyAndWriteToDisk(configJson);
                    Debug.Log($"Default Tracker settings saved to file at {ConfigPath}");
                    return;
                }
                
                // A missing field fails to parse, like an invalid one.
                var leftTrackerValid = EnumUtils.TryParse<TrackerMake>(configJson[TrackerSettingsField][LeftHandTrackerField]?.ToString(), out var leftTrackerJson);
                var rightTrackerValid = EnumUtils.TryParse<TrackerMake>(configJson[TrackerSettingsField][RightHandTrackerField]?.ToString(), out var rightTrackerJson);
                if (leftTrackerValid && rightTrackerValid)
                {
                    // Both branches end Synced; when they differ, the file's values win over the
                    // local ones.
                    if (s_state.LeftTracker == leftTrackerJson && s_state.RightTracker == rightTrackerJson)
                    {
                        Debug.Log($"SteamVR settings at {ConfigPath} match the local state of {s_state.LeftTracker}{s_state.RightTracker}");
                        s_state.SteamVrStatus = SteamVrStatus.Synced;
                    }
                    else
                    {
                        s_state.LeftTracker = leftTrackerJson;
                        s_state.RightTracker = rightTrackerJson;
                        s_state.SteamVrStatus = SteamVrStatus.Synced;
                    }
                }

                else
                {
                    // Either hand failing puts the local values of both hands into the file.
                    Debug.LogWarning($"Failed to parse left and right trackers, persisting local state to disk at {ConfigPath}");
                    s_state.SteamVrStatus = SteamVrStatus.FailedToParseTraker;
                    ApplyAndWriteToDisk(configJson);
                }
                // Not reached after the early return above, which raises the event itself.
                OnStateChanged?.Invoke(s_state);
            }
            catch (Exception e)
            {
                HandleError(e);
            }
        }

        private JObject ReadSettingsToJson()
        {
            var json = File.ReadAllText(ConfigPath);
            Debug.Log($"Read SteamVR settings at {ConfigPath}");
            return JObject.Parse(json);
        }

        /// <summary>
        /// Creates the tracker section if absent and stores each make as its enum number; the whole
        /// document, indented by JObject.ToString, replaces the file.
        /// </summary>
        private void ApplyAndWriteToDisk(JObject config)
        {
            if (config[TrackerSettingsField] == null)
            {
                config[TrackerSettingsField] = new JObject();
            }
            config[TrackerSettingsField][LeftHandTrackerField] = (int) s_state.LeftTracker;
            config[TrackerSettingsField][RightHandTrackerField] = (int) s_state.RightTracker;
            
            File.WriteAllText(ConfigPath, config.ToString());
        }
        
        private void HandleError(Exception e)
        {
            Debug.LogWarning("Failed to read SteamVR settings at $" + ConfigPath + ": " + e.Message);
            // Every exception, including a JSON parse error or a failed write, ends with this
            // status, not only a missing folder.
            s_state.SteamVrStatus = SteamVrStatus.CannotFindSteamVrInstallationFolder;
            OnStateChanged?.Invoke(s_state);
        }
    }
    
}
