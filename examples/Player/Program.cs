using System;
using System.IO;
using CytaZo;
using UnityEngine;

/// <summary>
/// The host: does the engine's part and no more. It applies the host settings, creates the Main
/// object and runs the player loop until the application quits.
/// </summary>
public static class Player
{
    /// <summary>
    /// Host settings, from the command line: --product-name NAME, --data-path DIR and
    /// --steamvr-settings FILE.
    /// </summary>
    public static void Start(string productName, string dataPath, string steamVrSettingsPath)
    {
        EngineHost.Boot(productName, dataPath);
        var main = new GameObject("Main");
        main.SetActive(false);
        main.AddComponent<Main>().SteamVrSettingsPath = steamVrSettingsPath;
        main.SetActive(true);
    }

    public static int Main(string[] args)
    {
        string Setting(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var productName = Setting("--product-name", ProductNames.STEAM_VR);
        Start(productName,
            Setting("--data-path", Path.Combine(home, ".config", "CytaZo", productName)),
            Setting("--steamvr-settings", Path.Combine(home, ".local", "share", "Steam", "config", "steamvr.vrsettings")));
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; Application.Quit(); };
        EngineHost.Run();
        EngineHost.Shutdown();
        return 0;
    }
}
