using System.Collections.Generic;

namespace CytaZo
{
    public static class GloveInformation
    {
        /// <summary>
        /// How many capacitive sensors a glove of each revision reports per frame.
        /// </summary>
        public static readonly Dictionary<GloveRevision, int> RevisionSensorCount = new()
        {
            { GloveRevision.REV_G, 16 },
            { GloveRevision.REALITY, 20 }
        };
    }
}
