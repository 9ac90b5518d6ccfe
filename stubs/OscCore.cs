// Stands for OscCore (a Unity OSC library): an OSC 1.0 server on 127.0.0.1:port that calls the
// method added for each message's address on a background thread (int, float and string values).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OscCore
{
    public sealed class OscServer : IDisposable
    {
        private static readonly Dictionary<int, OscServer> PortToServer = new Dictionary<int, OscServer>();

        private readonly Socket _socket;
        private readonly byte[] _buffer;
        private readonly Dictionary<string, Action<OscMessageValues>> _methods = new Dictionary<string, Action<OscMessageValues>>();
        private readonly Thread _thread;
        private volatile bool _disposed;

        public int Port { get; }

        public OscServer(int port, int bufferSize = 4096)
        {
            Port = port;
            _buffer = new byte[bufferSize];
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            lock (PortToServer) PortToServer[port] = this;
            _thread = new Thread(Receive) { IsBackground = true, Name = $"OscServer {port}" };
            _thread.Start();
        }

        /// <summary>False when the address already has a method.</summary>
        public bool TryAddMethod(string address, Action<OscMessageValues> method)
        {
            lock (_methods)
            {
                if (_methods.ContainsKey(address)) return false;
                _methods[address] = method;
                return true;
            }
        }

        /// <summary>Disposes the server on this port, if any, and forgets it.</summary>
        public static bool Remove(int port)
        {
            OscServer server;
            lock (PortToServer)
            {
                if (!PortToServer.TryGetValue(port, out server)) return false;
                PortToServer.Remove(port);
            }
            server.Dispose();
            return true;
        }

        /// <summary>Returns once the port is free again.</summary>
        public void Dispose()
        {
            _disposed = true;
            if (Thread.CurrentThread != _thread) _thread.Join();
        }

        private void Receive()
        {
            // Polled, so Dispose can stop the loop; the socket is closed here once it has.
            using var socket = _socket;
            while (!_disposed)
            {
                int length;
                try
                {
                    if (!socket.Poll(50_000, SelectMode.SelectRead)) continue;
                    length = socket.Receive(_buffer);
                }
                catch (SocketException)
                {
                    // A datagram larger than the buffer, or an error for one packet: drop it.
                    continue;
                }

                Action<OscMessageValues> method;
                OscMessageValues values;
                try
                {
                    values = OscMessageValues.Parse(_buffer, length, out var address);
                    lock (_methods) _methods.TryGetValue(address, out method);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning($"Dropped a malformed OSC packet on port {Port}: {e.Message}");
                    continue;
                }
                try
                {
                    method?.Invoke(values);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }
    }

    /// <summary>The arguments of one message; int and float convert into each other.</summary>
    public sealed class OscMessageValues
    {
        private readonly char[] _tags;
        private readonly object[] _values;

        private OscMessageValues(char[] tags, object[] values)
        {
            _tags = tags;
            _values = values;
        }

        public int ElementCount => _values.Length;

        public int ReadIntElement(int index) => Element(index) switch
        {
            int i => i,
            float f => (int)f,
            _ => throw new InvalidCastException($"OSC element {index} is '{_tags[index]}', not a number")
        };

        public float ReadFloatElement(int index) => Element(index) switch
        {
            float f => f,
            int i => i,
            _ => throw new InvalidCastException($"OSC element {index} is '{_tags[index]}', not a number")
        };

        public string ReadStringElement(int index) => Element(index) switch
        {
            string s => s,
            _ => throw new InvalidCastException($"OSC element {index} is '{_tags[index]}', not a string")
        };

        private object Element(int index)
        {
            if (index < 0 || index >= _values.Length)
                throw new IndexOutOfRangeException($"OSC message has {_values.Length} elements, no element {index}");
            return _values[index];
        }

        /// <summary>OSC 1.0: padded address, padded type tags starting with ',', big-endian arguments.</summary>
        internal static OscMessageValues Parse(byte[] data, int length, out string address)
        {
            var offset = 0;
            address = ReadString(data, length, ref offset);
            if (!address.StartsWith("/")) throw new FormatException($"'{address}' is not an OSC address");
            var tagString = ReadString(data, length, ref offset);
            if (!tagString.StartsWith(",")) throw new FormatException($"'{tagString}' is not an OSC type tag string");
            var tags = tagString.Substring(1).ToCharArray();
            var values = new object[tags.Length];
            for (var i = 0; i < tags.Length; i++)
            {
                // Only int, float and string arguments are read here; any other type tag drops the
                // whole packet, where OscCore also reads further OSC types such as blobs.
                values[i] = tags[i] switch
                {
                    'i' => ReadInt(data, length, ref offset),
                    'f' => BitConverter.Int32BitsToSingle(ReadInt(data, length, ref offset)),
                    's' => ReadString(data, length, ref offset),
                    _ => throw new FormatException($"Unsupported OSC type tag '{tags[i]}'")
                };
            }
            if (offset != length) throw new FormatException($"{length - offset} bytes after the last argument");
            return new OscMessageValues(tags, values);
        }

        private static int ReadInt(byte[] data, int length, ref int offset)
        {
            if (offset + 4 > length) throw new FormatException("OSC packet ends inside an argument");
            var value = (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
            offset += 4;
            return value;
        }

        private static string ReadString(byte[] data, int length, ref int offset)
        {
            var end = Array.IndexOf(data, (byte)0, offset, length - offset);
            if (end < 0) throw new FormatException("OSC string without its null terminator");
            var value = Encoding.ASCII.GetString(data, offset, end - offset);
            offset = Padded(end + 1, length);
            return value;
        }

        private static int Padded(int offset, int length)
        {
            var padded = (offset + 3) & ~3;
            if (padded > length) throw new FormatException("OSC packet ends inside padding");
            return padded;
        }
    }
}
