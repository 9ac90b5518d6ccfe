// Stands for namespaces the scripts only name in a using directive (Unity's Serialization, UI and
// SocialPlatforms modules, SteamVR's Valve.VR, Vive Input Utility's HTC.UnityPlugin.Vive and a
// logging package's LogExtension), and Unity's Assertions.Assert, which only an alias names. A
// namespace exists in an assembly only through a type, so each holds an empty internal one.
namespace UnityEngine.Serialization { internal static class NamespaceMarker { } }

namespace UnityEngine.UI { internal static class NamespaceMarker { } }

namespace UnityEngine.SocialPlatforms { internal static class NamespaceMarker { } }

namespace UnityEngine.Assertions
{
    public static class Assert { }
}

namespace Valve.VR { internal static class NamespaceMarker { } }

namespace HTC.UnityPlugin.Vive { internal static class NamespaceMarker { } }

namespace LogExtension { internal static class NamespaceMarker { } }
