/*
 * Holds the per-glove tuning that InputData applies to raw slider values: scaling factors multiply
 * joint bends, offsets are added, and min/max pairs bound each finger's splay. The constructor
 * takes all eighteen values positionally, in field order.
 */
using System;

[Serializable]
public struct OpenGloveSliderSettings
{
    /// <summary>
    /// Shared by the first bend joint of index, middle, ring and pinky, as the next two factors are
    /// shared for the later joints.
    /// </summary>
    public float FingerProximalScaling;
    public float FingerIntermediateScaling;
    public float FingerDistalScaling;
    public float ThumbMetacarpalScaling;
    public float ThumbProximalScaling;
    public float ThumbDistalScaling;
    /// <summary>
    /// Used only for REV_G, where it is added to ThumbBend2 instead of scaling it.
    /// </summary>
    public float ThumbDistalOffset;
    public float ThumbSplayOffset;
    /// <summary>
    /// For REV_G the single splay slider becomes min(GlobalSplay × SplayScaling +
    /// GlobalSplayOffset, 1): 0.5 × 1.2 + 0.1 = 0.7, while 0.9 gives 1.18, capped to 1.
    /// </summary>
    public float GlobalSplayOffset;
    public float SplayScaling;
    /// <summary>
    /// Mathf.Lerp bounds: input 0 gives Min, 1 gives Max, values outside 0..1 are clamped, and the
    /// result is then scaled by one minus that finger's first bend.
    /// </summary>
    public float IndexSplayMin;
    public float IndexSplayMax;
    public float MiddleSplayMin;
    public float MiddleSplayMax;
    public float RingSplayMin;
    public float RingSplayMax;
    public float PinkySplayMin;
    public float PinkySplayMax;

    public OpenGloveSliderSettings(
        float fingerProximalScaling,
        float fingerIntermediateScaling,
        float fingerDistalScaling,
        float thumbMetacarpalScaling,
        float thumbProximalScaling,
        float thumbDistalScaling,
        float thumbDistalOffset,
        float  thumbSplayOffset,
        float splayOffset,
        float splayScaling,
        float indexSplayMin,
        float indexSplayMax,
        float middleSplayMin,
        float middleSplayMax,
        float ringSplayMin,
        float ringSplayMax,
        float pinkySplayMin,
        float pinkySplayMax)
    {
        FingerProximalScaling = fingerProximalScaling;
        FingerIntermediateScaling = fingerIntermediateScaling;
        FingerDistalScaling = fingerDistalScaling;
        ThumbMetacarpalScaling = thumbMetacarpalScaling;
        ThumbProximalScaling = thumbProximalScaling;
        ThumbDistalScaling = thumbDistalScaling;
        ThumbDistalOffset = thumbDistalOffset;
        ThumbSplayOffset = thumbSplayOffset;
        GlobalSplayOffset = splayOffset;
        SplayScaling = splayScaling;
        IndexSplayMin = indexSplayMin;
        IndexSplayMax = indexSplayMax;
        MiddleSplayMin = middleSplayMin;
        MiddleSplayMax = middleSplayMax;
        RingSplayMin = ringSplayMin;
        RingSplayMax = ringSplayMax;
        PinkySplayMin = pinkySplayMin;
        PinkySplayMax = pinkySplayMax;

    }
}
