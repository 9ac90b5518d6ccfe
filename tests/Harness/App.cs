using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo.Tests
{
    /// <summary>
    /// One start of the program, as the host starts it, driven frame by frame. Use it inside an
    /// Isolated.Run body; a data folder shared by two bodies is a restart.
    /// </summary>
    public sealed class App : IDisposable
    {
        public const float FrameSeconds = 1f / 60f;

        public static string NewDataFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cytazo-tests", Guid.NewGuid().ToString("N"))).FullName;

        public static App Start(string dataPath, string productName = null, string steamVrSettingsPath = null)
        {
            Player.Start(productName ?? ProductNames.STEAM_VR, dataPath,
                steamVrSettingsPath ?? Path.Combine(dataPath, "steamvr.vrsettings"));
            var app = new App();
            app.Frames(1);
            return app;
        }

        public void Frames(int count)
        {
            for (var i = 0; i < count; i++) EngineHost.Step(FrameSeconds);
        }

        /// <summary>Steps frames until the condition holds; fails after maxFrames.</summary>
        public void Until(Func<bool> condition, int maxFrames = 1200, string what = "condition")
        {
            for (var i = 0; i < maxFrames; i++)
            {
                if (condition()) return;
                EngineHost.Step(FrameSeconds);
            }
            if (!condition()) throw new TimeoutException($"{what} not reached after {maxFrames} frames");
        }

        public static T Find<T>() where T : Component => UnityEngine.Object.FindObjectOfType<T>(true);

        public static VisualElement Root => Find<UIDocument>().rootVisualElement;

        /// <summary>Every element of type T under the root (or under a given element).</summary>
        public static List<T> All<T>(VisualElement under = null, Func<T, bool> where = null) where T : VisualElement
        {
            var found = new List<T>();
            void Walk(VisualElement e)
            {
                if (e is T t && (where == null || where(t))) found.Add(t);
                foreach (var child in e.Children()) Walk(child);
            }
            Walk(under ?? Root);
            return found;
        }

        public static T One<T>(VisualElement under = null, Func<T, bool> where = null) where T : VisualElement =>
            All(under, where).Single();

        /// <summary>The shown element whose own text is exactly this.</summary>
        public static TextElement Text(string text, VisualElement under = null) =>
            All<TextElement>(under, t => t.text == text && IsShown(t)).First();

        public static bool IsShown(VisualElement e)
        {
            for (var v = e; v != null; v = v.parent)
                if (v.style.display == DisplayStyle.None || !v.visible) return false;
            return true;
        }

        /// <summary>A user's click on the element.</summary>
        public static void Click(VisualElement target)
        {
            using var click = ClickEvent.GetPooled();
            click.target = target;
            target.SendEvent(click);
        }

        /// <summary>A user's mouse press on the element.</summary>
        public static void Press(VisualElement target)
        {
            using var press = MouseDownEvent.GetPooled();
            press.target = target;
            target.SendEvent(press);
        }

        public void Dispose() => EngineHost.Shutdown();
    }
}
