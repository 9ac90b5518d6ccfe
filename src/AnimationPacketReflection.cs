/*
 * Holds the protobuf file descriptor for four message types: AnimationPacket, OrientationReport,
 * AccelerometerReport and GyroscopeReport. It is built once from an embedded Base64 descriptor.
 * Each type is registered with its CLR type, its parser and its property names, listed in field
 * order, so protobuf reflection can map descriptor fields onto properties.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
public static partial class AnimationPacketReflection {

  #region Descriptor
  /// <summary>
  /// Never null when read, because the runtime runs the static constructor before the first access.
  /// </summary>
  public static pbr::FileDescriptor Descriptor {
    get { return descriptor; }
  }
  private static pbr::FileDescriptor descriptor;

  static AnimationPacketReflection() {
    // The concatenated text must stay valid Base64 of a serialized descriptor; otherwise decoding
    // or parsing throws while the type initializes, and every later use fails with
    // TypeInitializationException.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "ChZhbmltYXRpb25fcGFja2V0LnByb3RvIsEBCg9BbmltYXRpb25QYWNrZXQS",
          "HgoSY2FwYWNpdGFuY2VfcmVwb3J0GAEgAygCQgIQARIuChJvcmllbnRhdGlv",
          "bl9yZXBvcnQYAiABKAsyEi5PcmllbnRhdGlvblJlcG9ydBIyChRhY2NlbGVy",
          "b21ldGVyX3JlcG9ydBgDIAEoCzIULkFjY2VsZXJvbWV0ZXJSZXBvcnQSKgoQ",
          "Z3lyb3Njb3BlX3JlcG9ydBgEIAEoCzIQLkd5cm9zY29wZVJlcG9ydCI/ChFP",
          "cmllbnRhdGlvblJlcG9ydBIJCgF4GAEgASgCEgkKAXkYAiABKAISCQoBehgD",
          "IAEoAhIJCgF3GAQgASgCIjYKE0FjY2VsZXJvbWV0ZXJSZXBvcnQSCQoBeBgB",
          "IAEoAhIJCgF5GAIgASgCEgkKAXoYAyABKAIiMgoPR3lyb3Njb3BlUmVwb3J0",
          "EgkKAXgYASABKAISCQoBeRgCIAEoAhIJCgF6GAMgASgCQgVIA/gBAWIGcHJv",
          "dG8z"));
    // The empty array means the descriptor depends on no other proto files. Each name list must
    // match its message's field count and order.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { },
        new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
          new pbr::GeneratedClrTypeInfo(typeof(global::AnimationPacket), global::AnimationPacket.Parser, new[]{ "CapacitanceReport", "OrientationReport", "AccelerometerReport", "GyroscopeReport" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OrientationReport), global::OrientationReport.Parser, new[]{ "X", "Y", "Z", "W" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::AccelerometerReport), global::AccelerometerReport.Parser, new[]{ "X", "Y", "Z" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::GyroscopeReport), global::GyroscopeReport.Parser, new[]{ "X", "Y", "Z" }, null, null, null, null)
        }));
  }
  #endregion

}
#endregion Designer generated code
