using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;


namespace CytaZo
{
    /// <summary>
    /// Static class for constructing OSC messages
    /// </summary>
    public static class OscMessage
    {
        /// <summary>
        /// Construct an OSC Message from an OSC path and relevant values
        /// </summary>
        /// <param name="path">The path for the message e.g. '/outputs/preview'</param>
        /// <param name="values">An object containing the values to be sent in the message</param>
        public static byte[] Construct(string path, params object[] values)
        {
            // The 256 bytes are only a starting capacity; the stream grows if the message is
            // longer.
            using (var byteStream = new MemoryStream(256))
            {
                // Convert and write OSC path as an ASCII string
                WriteOscString(byteStream, path);

                // Get and write the OSC string tags, followed by the OSC values e.g.
                // ,ii[52][34] for (52, 34), or ,isf[0][aHello][0.5] for (0, 'Hello', 0.5)

                // Write the tags, starting with a ','
                string oscStringTags = "," + string.Concat(values.Select(v =>
                {
                    // Only int, float and string are encoded, and any other value, null included,
                    // throws before any value is written. An empty values array still writes the
                    // tag string ",".
                    if (v is int) return "i";
                    else if (v is float) return "f";
                    else if (v is string) return "s";
                    else throw new Exception($"Unsupported OSC type: {v.GetType()}");
                }));
                // The tag string is padded like any OSC string, so ",ii" plus its null takes 4
                // bytes and ",isf" plus its null takes 8.
                WriteOscString(byteStream, oscStringTags);

                // Write the relevant type of value
                foreach (var value in values)
                {
                    // Values must be written in the same order as their tags, because a reader
                    // matches them by position.
                    WriteOscValue(byteStream, value);
                }

                return byteStream.ToArray();
            }
        }

        /// <summary>
        /// Write an OSC string to a byte stream, followed by padding to align to 32bits
        /// </summary>
        /// <param name="stream">The stream to which the string will be written</param>
        /// <param name="str">The string to convert and write as ASCII</param>
        static private void WriteOscString(MemoryStream stream, string str)
        {
            // ASCII encoding replaces any non-ASCII character with '?', so each character becomes
            // exactly one byte.
            var messagePathBytes = Encoding.ASCII.GetBytes(str);
            stream.Write(messagePathBytes, 0, messagePathBytes.Length);

            // Denote the end of the OSC string with a null byte
            stream.WriteByte(0);

            // Padding counts the whole stream length, not the string length. This is only correct
            // because every earlier write already ended on a 4-byte boundary.
            WriteOscPadding(stream);
        }

        /// <summary>
        /// Write padding bytes to the stream to pad the message to 32 bits
        /// </summary>
        /// <param name="stream">The stream into which the padding bytes will be written</param>
        static private void WriteOscPadding(MemoryStream stream)
        {
            // Calculate padding to even out message up to next 4-byte division - e.g. 8 % 4 = 4 - 0 = 4 % 4 = 0 ; 10 % 4 = 4 - 2 = 6 % 4 = 2
            var increasePaddingPostNull = (4 - (stream.Length % 4)) % 4;
            // If the length is already a multiple of 4, no bytes are added.
            for (var padding = 0; padding < increasePaddingPostNull; ++padding)
            {
                stream.WriteByte(0);
            }
        }

        static private void WriteOscValue(MemoryStream stream, object value)
        {
            if (value is int intValue)
            {
                WriteInt(stream, intValue);
            }
            else if (value is float floatValue)
            {
                WriteFloat(stream, floatValue);
            }
            else if (value is string stringValue)
            {
                WriteOscString(stream, stringValue);
            }
            else
            {
                throw new Exception($"Unsupported OSC value type: {value.GetType()}");
            }
        }

        /// <summary>
        /// Write a 32-bit integer to the byte stream in Big Endian order
        /// </summary>
        /// <param name="stream">The stream into which the byte conversion of the number is written</param>
        /// <param name="value">The integer to convert to bytes and add to the stream</param>
        static private void WriteInt(MemoryStream stream, int value)
        {
            var bytes = new byte[sizeof(int)];
            if (BitConverter.IsLittleEndian)
            {
                // HostToNetworkOrder turns the value big-endian, so the GetBytes call below writes
                // it in network order.
                value = IPAddress.HostToNetworkOrder(value);
            }
            BitConverter.GetBytes(value).CopyTo(bytes, 0);
            stream.Write(bytes, 0, sizeof(int));
        }

        /// <summary>
        /// Write a float to a byte stream in Big Endian Order
        /// </summary>
        /// <param name="stream">The stream into which the byte conversion of the number is written</param>
        /// <param name="value">The float to convert to bytes and add to the stream</param>
        static private void WriteFloat(MemoryStream stream, float value)
        {
            // Convert float into bytes
            var bytes = new byte[sizeof(float)];
            BitConverter.GetBytes(value).CopyTo(bytes, 0);
            // Convert to Big Endian ordering
            if (BitConverter.IsLittleEndian)
            {
                // Reversing only on little-endian hosts gives big-endian bytes on either kind of
                // host.
                Array.Reverse(bytes);
            }
            // Write to stream
            stream.Write(bytes, 0, sizeof(float));
        }
    }
}
