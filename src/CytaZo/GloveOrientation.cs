/*
 * Holds one reading of a glove's inertial sensors: an orientation quaternion plus accelerometer
 * and gyroscope vectors. The constructor sets all three, and the readonly struct never changes
 * them after that.
 */
using System;
using UnityEngine;

namespace CytaZo
{
    /// <summary>
    /// One reading of the glove's inertial sensors.
    /// </summary>
    [Serializable]
    public readonly struct GloveOrientation
    {
        public Quaternion Orientation { get; }

        public Vector3 Accelerometer { get; }

        public Vector3 Gyroscope { get; }

        public GloveOrientation(Quaternion orientation, Vector3 accelerometer, Vector3 gyroscope)
        {
            Orientation = orientation;
            Accelerometer = accelerometer;
            Gyroscope = gyroscope;
        }
    }
}
