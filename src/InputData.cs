using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CytaZo;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Fixed binary record sent to the glove driver; field order and marshalled sizes define the wire
/// layout, so reordering or resizing any field changes the record.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct InputData
{
    /// <summary>
    /// Always 20 entries: four bend values per finger plus zero padding, laid out thumb, index,
    /// middle, ring, pinky.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
    public float[] flexion;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    public float[] splay;
    public float joyX;
    public float joyY;

    /// <summary>
    /// Each bool is marshalled as a single byte rather than the default four-byte BOOL, keeping the
    /// record packed as the driver reads it.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool joyButton;

    [MarshalAs(UnmanagedType.I1)]
    public bool trgButton;

    [MarshalAs(UnmanagedType.I1)]
    public bool aButton;

    [MarshalAs(UnmanagedType.I1)]
    public bool bButton;

    [MarshalAs(UnmanagedType.I1)]
    public bool grab;

    [MarshalAs(UnmanagedType.I1)]
    public bool pinch;

    [MarshalAs(UnmanagedType.I1)]
    public bool menu;

    [MarshalAs(UnmanagedType.I1)]
    public bool calibrate;

    public float trgValue;
    public float grabValue;
    
    /// <summary>
    /// Slider-only record: all controller inputs are zeroed and splay is copied straight from the
    /// sliders without scaling.
    /// </summary>
    public InputData(SliderValues s, bool isCalibrating) : this()
    {
        joyX = 0.0f;
        joyY = 0.0f;
        aButton = false;
        bButton = false;
        trgButton = false;
        trgValue = 0.0f;        
        menu = false;
        grab = false;
        grabValue = 0.0f;        
        
        // Padding positions are 3-4, 8, 12 and 16; moving them shifts every later finger's joints
        // in the record.
        flexion = new float[20]
        {
            s.ThumbBend1,
            s.ThumbBend2,
            s.ThumbBend3,
            
            0, 0, // Padded elements for mechanical offset
            
            s.IndexBend1,
            s.IndexBend2,
            s.IndexBend3,
            
            0, // Padded elements for mechanical offset

            s.MiddleBend1,
            s.MiddleBend2,
            s.MiddleBend3,
            
            0, // Padded elements for mechanical offset

            s.RingBend1,
            s.RingBend2,
            s.RingBend3,
            
            0, // Padded elements for mechanical offset

            s.PinkyBend1,
            s.PinkyBend2,
            s.PinkyBend3
        };
            
        splay = new float[5]
        {
            s.ThumbSplay,
            s.IndexSplay,
            s.MiddleSplay,            
            s.RingSplay,
            s.PinkySplay
        };
        pinch = false;
        calibrate = isCalibrating;
        joyButton = false;
    }
    
    /// <summary>
    /// Controller-aware record; splay is sent as all zeros here, unlike the slider-only
    /// constructor.
    /// </summary>
    public InputData(SliderValues s, ControllerInputState c, bool isCalibrating) : this()
    {
        joyX = 0.0f;
        joyY = 0.0f;
        aButton = false;
        bButton = false;
        trgButton = false;
        trgValue = 0.0f;
        menu = false;
        grab = false;
        grabValue = 0.0f;
        
        // A disabled controller still yields a full record, with every controller field forced to
        // zero.
        if (c.IsControllerOutputDisabled)
        {
            joyX = 0.0f;
            joyY = 0.0f;
            aButton = false;
            bButton = false;
            trgButton = false;
            trgValue = 0.0f;
            menu = false;
            grab = false;
            grabValue = 0.0f;
        }
        else
        {
            joyX = c.GetButtonState(ControllerButton.JOYSTICK_AXES).Axes.x;
            joyY = c.GetButtonState(ControllerButton.JOYSTICK_AXES).Axes.y;
            // BUTTON_2 maps to aButton and BUTTON_1 to bButton, so the mapping is crossed relative
            // to the numbering.
            aButton = c.IsPressed(ControllerButton.BUTTON_2);
            bButton = c.IsPressed(ControllerButton.BUTTON_1);
            trgButton = c.IsPressed(ControllerButton.TRIGGER);
            trgValue = c.GetButtonState(ControllerButton.TRIGGER).Scalar;
            menu = c.IsPressed(ControllerButton.MENU);
            grab = c.IsPressed(ControllerButton.GRIP);
            grabValue = c.GetButtonState(ControllerButton.GRIP).Scalar;
        }
        
        flexion = new float[20]
        {
            s.ThumbBend1,
            s.ThumbBend2,
            s.ThumbBend3,
            
            0, 0, // Padded elements for mechanical offset
            
            s.IndexBend1,
            s.IndexBend2,
            s.IndexBend3,
            
            0, // Padded elements for mechanical offset

            s.MiddleBend1,
            s.MiddleBend2,
            s.MiddleBend3,
            
            0, // Padded elements for mechanical offset

            s.RingBend1,
            s.RingBend2,
            s.RingBend3,
            
            0, // Padded elements for mechanical offset

            s.PinkyBend1,
            s.PinkyBend2,
            s.PinkyBend3
        };
            
        splay = new float[5]
        {
            0,
            0,
            0,            
            0,
            0
        };
        pinch = false;
        calibrate = isCalibrating;
        joyButton = false;
    }

    public override readonly string ToString()
    {
        return $@"InputData(
            flexion: {string.Join(", ", flexion)}
            splay: {string.Join(", ", splay)}
            joyX: {joyX}
            joyY: {joyY}
            joyButton: {joyButton}
            trgButton: {trgButton}
            aButton: {aButton}
            bButton: {bButton}
            grab: {grab}
            pinch: {pinch}
            menu: {menu}
            calibrate: {calibrate}
            trgValue: {trgValue}
            grabValue: {grabValue}
        )";
    }
    
    // This needs to be called from a separate constructor in order for Unity to not complain about the struct being too big
    private static float[] CalculateSplayValues(float thumb, float index, float middle, float ring, float pinky, ref (OpenGloveSliderSettings settings, SliderValues sliders) input)
    {
        float[] splay = new float[5]
        {
            thumb + input.settings.ThumbSplayOffset,
            Mathf.Lerp(input.settings.IndexSplayMin,     input.settings.IndexSplayMax,     index),
            Mathf.Lerp(input.settings.MiddleSplayMin,    input.settings.MiddleSplayMax,    middle),
            Mathf.Lerp(input.settings.RingSplayMin,      input.settings.RingSplayMax,      ring),
            Mathf.Lerp(input.settings.PinkySplayMin,     input.settings.PinkySplayMax,     pinky),
        };

        // Notes on these skips:
        // "The distal phalange sensor and "fingertip input" is used to determine whether the fingers should also
        // STARE at one another while they're close. This input actually does not belong to openGlove itself
        // (the device does nothing when receiving it), but the 3D hand model 'reads' the physical glove's fingertip
        // position before calculating where the spread between the fingers should stop to avoid clipping. In other
        // words, this input is something that already leaves the openGlove part of the software chain and is processed
        // by the 3D application in which it's used."
        splay[1] *= 1 - input.sliders.IndexBend1;
        // A first bend of 1 drives that finger's splay to 0; bends above 1 flip its sign.
        splay[2] *= 1 - input.sliders.MiddleBend1;
        splay[3] *= 1 - input.sliders.RingBend1;
        splay[4] *= 1 - input.sliders.PinkyBend1;
        return splay;
    }

    /// <summary>
    /// Scaled record for a given glove revision; any revision other than REALITY or REV_G throws.
    /// </summary>
    public InputData(SliderValues sliders, ControllerInputState controller, OpenGloveSliderSettings settings, bool isCalibrating, GloveRevision gloveRevision) : this()
    {
        (OpenGloveSliderSettings settings, SliderValues sliders) input = (settings, sliders);
        if (controller.IsControllerOutputDisabled)
        {
            joyX = 0.0f;
            joyY = 0.0f;
            aButton = false;
            bButton = false;
            trgButton = false;
            trgValue = 0.0f;
            menu = false;
            grab = false;
            grabValue = 0.0f;
        }
        else
        {
            joyX = controller.GetButtonState(ControllerButton.JOYSTICK_AXES).Axes.x;
            joyY = controller.GetButtonState(ControllerButton.JOYSTICK_AXES).Axes.y;
            aButton = controller.IsPressed(ControllerButton.BUTTON_2);
            bButton = controller.IsPressed(ControllerButton.BUTTON_1);
            trgButton = controller.IsPressed(ControllerButton.TRIGGER);
            trgValue = controller.GetButtonState(ControllerButton.TRIGGER).Scalar;
            menu = controller.IsPressed(ControllerButton.MENU);
            grab = controller.IsPressed(ControllerButton.GRIP);
            grabValue = controller.GetButtonState(ControllerButton.GRIP).Scalar;
        }

        // REALITY uses all three bend sliders per finger, each scaled by its joint factor.
        if (gloveRevision == GloveRevision.REALITY)
        {
            float[] scaledSliderValues = new float[20]
            {
                input.sliders.ThumbBend1 * input.settings.ThumbMetacarpalScaling,
                input.sliders.ThumbBend2 * input.settings.ThumbProximalScaling,
                input.sliders.ThumbBend3 * input.settings.ThumbDistalScaling,
            
                0, 0, // Padded elements for mechanical offset
            
                input.sliders.IndexBend1 * input.settings.FingerProximalScaling,
                input.sliders.IndexBend2 * input.settings.FingerIntermediateScaling,
                input.sliders.IndexBend3 * input.settings.FingerDistalScaling,
            
                0, // Padded elements for mechanical offset

                input.sliders.MiddleBend1 * input.settings.FingerProximalScaling,
                input.sliders.MiddleBend2 * input.settings.FingerIntermediateScaling,
                input.sliders.MiddleBend3 * input.settings.FingerDistalScaling,
            
                0, // Padded elements for mechanical offset

                input.sliders.RingBend1 * input.settings.FingerProximalScaling,
                input.sliders.RingBend2 * input.settings.FingerIntermediateScaling,
                input.sliders.RingBend3 * input.settings.FingerDistalScaling,
            
                0, // Padded elements for mechanical offset

                input.sliders.PinkyBend1 * input.settings.FingerProximalScaling,
                input.sliders.PinkyBend2 * input.settings.FingerIntermediateScaling,
                input.sliders.PinkyBend3 * input.settings.FingerDistalScaling,
            };

            flexion = scaledSliderValues;

            splay = CalculateSplayValues(
                input.sliders.ThumbSplay,
                input.sliders.IndexSplay,
                input.sliders.MiddleSplay,
                input.sliders.RingSplay,
                input.sliders.PinkySplay,
                ref input
            );
        }
        else if (gloveRevision == GloveRevision.REV_G)
        {
            // REV_G reuses the first thumb bend for the second joint and the second bend for both
            // intermediate and distal joints; the third bend sliders are never read.
            float[] scaledSliderValues = new float[20]
            {
                input.sliders.ThumbBend1 * input.settings.ThumbMetacarpalScaling,
                input.sliders.ThumbBend1 * input.settings.ThumbProximalScaling,
                // NOTE: Arguably this "+" should rather be a "-", however the data we've
                // for REV G bend sensors is flipped. This hack may need revisiting later,
                // since this is the only REV G bend sensor we have that offsets the finger. The fix will be to just
                // redo the calibration, but there's work elsewhere too.
                input.sliders.ThumbBend2 + input.settings.ThumbDistalOffset,
            
                0, 0, // Padded elements for mechanical offset
            
                input.sliders.IndexBend1 * input.settings.FingerProximalScaling,
                input.sliders.IndexBend2 * input.settings.FingerIntermediateScaling,
                input.sliders.IndexBend2 * input.settings.FingerDistalScaling,
            
                0, // Padded elements for mechanical offset

                input.sliders.MiddleBend1 * input.settings.FingerProximalScaling,
                input.sliders.MiddleBend2 * input.settings.FingerIntermediateScaling,
                input.sliders.MiddleBend2 * input.settings.FingerDistalScaling,
            
                0, // Padded elements for mechanical offset

                input.sliders.RingBend1 * input.settings.FingerProximalScaling,
                input.sliders.RingBend2 * input.settings.FingerIntermediateScaling,
                input.sliders.RingBend2 * input.settings.FingerDistalScaling,
            
                0, // Padded elements for mechanical offset

                input.sliders.PinkyBend1 * input.settings.FingerProximalScaling,
                input.sliders.PinkyBend2 * input.settings.FingerIntermediateScaling,
                input.sliders.PinkyBend2 * input.settings.FingerDistalScaling,
            };

            flexion = scaledSliderValues;
            
            // Clamped only from above at 1; a negative offset can still give a negative result.
            // Example: 0.8 * 1.5 + 0.1 = 1.3 becomes 1.0.
            float globalSplay = Math.Min((input.sliders.GlobalSplay * input.settings.SplayScaling) + input.settings.GlobalSplayOffset, 1.0f);

            // All four finger splays share one global value, so they differ only through their
            // min/max ranges and bend reduction.
            splay = CalculateSplayValues(
                input.sliders.ThumbSplay,
                globalSplay,
                globalSplay,
                globalSplay,
                globalSplay,
                ref input
            );
        }
        else
        {
            // The record is left unbuilt for unknown revisions, so callers must handle this
            // exception.
            throw new NotImplementedException($@"Unexpected revision {gloveRevision}");
        }

        pinch = false;
        calibrate = isCalibrating;
        joyButton = false;
    }
}
