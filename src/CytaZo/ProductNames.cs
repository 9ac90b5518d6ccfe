/*
 * Product names that FeatureFlagsManager looks for as substrings of Application.productName to
 * choose the BuildType. A name that contains none of them makes its Initialise throw.
 */
using System.Collections.Generic;

namespace CytaZo
{
    public static class ProductNames
    {
        public static readonly string STEAM_VR = "CytaZo App for SteamVR";
        public static readonly string XR_TRAIN = "XR Train";
        public static readonly string XR_GAME = "XR Game";
        public static readonly string DEFAULT = "companion-app";

        public static readonly IReadOnlyDictionary<BuildType, string> ProductNamesByType = new Dictionary<BuildType, string>
        {
            { BuildType.STEAM_VR, STEAM_VR },
            { BuildType.XR_TRAIN, XR_TRAIN },
            { BuildType.XR_GAME, XR_GAME },
            { BuildType.DEFAULT, DEFAULT }
        };
    }
}
