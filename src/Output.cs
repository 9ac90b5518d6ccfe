using System.Runtime.InteropServices;

/// <summary>
/// What the glove driver sends back on the pipe: a 4-byte type tag, then the payload of that type
/// at offset 4. Blittable, so Marshal.SizeOf gives the record length read from the pipe.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Output
{
    public OutputDataType type;
    public OutputData data;
}

public enum OutputDataType
{
    Empty,
    FetchInfo,
    Haptic,
    ForceFeedback
}

/// <summary>
/// Only the member named by Output.type holds a value; all start at offset 0.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct OutputData
{
    [FieldOffset(0)] public OutputFetchInfoData fetch_info;
    [FieldOffset(0)] public OutputHapticData haptic_data;
    [FieldOffset(0)] public OutputForceFeedbackData force_feedback_data;
}

[StructLayout(LayoutKind.Sequential)]
public struct OutputFetchInfoData
{
    [MarshalAs(UnmanagedType.I1)]
    public bool start_streaming;
}

/// <summary>
/// Amplitude from 0 to 1 and duration in seconds. Frequency is part of the driver's record and is
/// not used here.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct OutputHapticData
{
    public float duration;
    public float frequency;
    public float amplitude;
}

/// <summary>
/// How far each finger's movement is held back by the force-feedback device.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct OutputForceFeedbackData
{
    public short thumbCurl;
    public short indexCurl;
    public short middleCurl;
    public short ringCurl;
    public short pinkyCurl;
}
