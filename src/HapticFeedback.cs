/*
 * Haptic command naming a hand, an amplitude and a duration.
 */
using CytaZo;

public record HapticFeedback(Handedness Handedness, byte Amplitude, float Duration);
