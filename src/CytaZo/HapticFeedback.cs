/*
 * An immutable value for one haptic pulse: hand, byte amplitude and duration.
 */
using R3;
using UnityEngine;

namespace CytaZo
{
    public record HapticFeedback(Handedness Handedness, byte Amplitude, float Duration);
}
