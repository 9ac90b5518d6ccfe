using System;
using System.Runtime.InteropServices;

public class OutputDeserializer
{
    /// <summary>
    /// Expects a 4-byte type tag followed by the payload at offset 4; the payload must be at least
    /// the marshalled size of its struct, or Marshal.Copy throws.
    /// </summary>
    public static Output Deserialize(byte[] data)
    {
        var output = new Output
        {
            type = (OutputDataType)BitConverter.ToInt32(data, 0)
        };

        switch (output.type)
        {
            case OutputDataType.FetchInfo:
                output.data.fetch_info = ByteArrayToStructure<OutputFetchInfoData>(data, 4);
                break;
            case OutputDataType.Haptic:
                output.data.haptic_data = ByteArrayToStructure<OutputHapticData>(data, 4);
                break;
            case OutputDataType.ForceFeedback:
                output.data.force_feedback_data = ByteArrayToStructure<OutputForceFeedbackData>(data, 4);
                break;
            // Empty carries no payload, so data keeps its default value.
            case OutputDataType.Empty:
                break;

            // Unknown tags throw rather than returning a partly filled Output.
            default:
                throw new ArgumentOutOfRangeException("Unknown OutputDataType");
        }

        return output;
    }

    /// <summary>
    /// Reads exactly Marshal.SizeOf(T) bytes from startIndex; any extra bytes are ignored.
    /// </summary>
    private static T ByteArrayToStructure<T>(byte[] bytes, int startIndex) where T : struct
    {
        // Calculate the size of the struct at runtime.
        var dataSize = Marshal.SizeOf(typeof(T));

        // Allocate unmanaged memory.
        var structPtr = Marshal.AllocHGlobal(dataSize);
        try
        {
            // Copy the byte array into the allocated memory.
            Marshal.Copy(bytes, startIndex, structPtr, dataSize);

            // Marshal the unmanaged memory into a struct.
            return (T)Marshal.PtrToStructure(structPtr, typeof(T));
        }
        finally
        {
            // Free the unmanaged memory, also when the copy throws.
            Marshal.FreeHGlobal(structPtr);
        }
    }
}
