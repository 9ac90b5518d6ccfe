// Stands for namespaces the scripts only name in a using directive (Unity modules, SteamVR, Vive
// Input Utility, a logging package); a namespace exists only through a type, so each holds one.
namespace UnityEngine.Serialization { internal static class NamespaceMarker { } }

namespace UnityEngine.UI { internal static class NamespaceMarker { } }

namespace UnityEngine.SocialPlatforms { internal static class NamespaceMarker { } }

namespace Valve.VR { internal static class NamespaceMarker { } }

namespace HTC.UnityPlugin.Vive { internal static class NamespaceMarker { } }

namespace LogExtension { internal static class NamespaceMarker { } }
