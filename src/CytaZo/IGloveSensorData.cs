/*
 * Defines one frame of a glove's sensors as it arrived: which profile glove sent it, a timecode,
 * the glove size, raw capacitances and an inertial reading. A read-only class implements the
 * interface, and its constructor stores each argument as given.
 */
using System;

namespace CytaZo
{
    public interface IGloveSensorData
    {
        ProfileGlove ProfileGlove { get; }

        int Timecode { get; }

        int GloveSize { get; }

        float[] CapacitancesRaw { get; }

        GloveOrientation GloveOrientation { get; }
    }

    /// <summary>
    /// One frame of a glove's sensors as it arrived, before any processing.
    /// </summary>
    [Serializable]
    public class GloveSensorData : IGloveSensorData
    {
        public GloveSensorData(ProfileGlove profileGlove, int timecode, int gloveSize, float[] capacitancesRaw, GloveOrientation gloveOrientation)
        {
            ProfileGlove = profileGlove;
            Timecode = timecode;
            GloveSize = gloveSize;
            // The array is kept by reference, so later writes to the caller's array show up in
            // this frame.
            CapacitancesRaw = capacitancesRaw;
            GloveOrientation = gloveOrientation;
        }

        public ProfileGlove ProfileGlove { get; }

        public int Timecode { get; }

        public int GloveSize { get; }

        public float[] CapacitancesRaw { get; }

        public GloveOrientation GloveOrientation { get; }
    }
}
