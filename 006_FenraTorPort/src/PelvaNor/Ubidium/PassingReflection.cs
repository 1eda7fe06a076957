/*
 * Builds, once per process, the protobuf reflection descriptor for passing.proto and exposes it
 * through a static property, so messages in PelvaNor.Ubidium can be inspected and parsed through
 * protobuf reflection. The static constructor decodes an embedded descriptor, links it to the
 * Common and Transponder descriptors it depends on, and binds each described message to its
 * generated C# class and parser. Reading Descriptor is the only public entry point and triggers
 * that setup on first use.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace PelvaNor.Ubidium {

  /// <summary>Holder for reflection information generated from passing.proto</summary>
  public static class PassingReflection {

    #region Descriptor
    /// <summary>File descriptor for passing.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the value the static constructor stored; if building it threw, the type fails to
      // initialize and every access raises TypeInitializationException instead.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor, so readers never see a half-built descriptor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this once, before the first access to Descriptor, which keeps
    /// initialization race-free without locks.
    /// </summary>
    static PassingReflection() {
      // The chunks are joined into one Base64 string before decoding, and a malformed chunk would
      // throw FormatException during type initialization.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg1wYXNzaW5nLnByb3RvEhJyYWNlcmVzdWx0LnViaWRpdW0aDGNvbW1vbi5w",
            "cm90bxoRdHJhbnNwb25kZXIucHJvdG8iigYKB1Bhc3NpbmcSCgoCaWQYASAB",
            "KAQSKgoCbm8YAiABKAsyHi5yYWNlcmVzdWx0LnViaWRpdW0uUGFzc2luZy5O",
            "bxIsCgNzcmMYAyABKAsyHy5yYWNlcmVzdWx0LnViaWRpdW0uUGFzc2luZy5T",
            "cmMSNAoLdHJhbnNwb25kZXIYBCABKAsyHy5yYWNlcmVzdWx0LnViaWRpdW0u",
            "VHJhbnNwb25kZXISJgoEdGltZRgFIAEoCzIYLnJhY2VyZXN1bHQudWJpZGl1",
            "bS5UaW1lEioKCHJlY2VpdmVkGA4gASgLMhgucmFjZXJlc3VsdC51YmlkaXVt",
            "LlRpbWUSDAoEaGl0cxgGIAEoDRIMCgRyc3NpGAcgASgFEjMKCGxvY2F0aW9u",
            "GAggASgLMhwucmFjZXJlc3VsdC51YmlkaXVtLkxvY2F0aW9uSAGIAQESOAoG",
            "YWN0aXZlGAogASgLMiYucmFjZXJlc3VsdC51YmlkaXVtLlBhc3NpbmcuQWN0",
            "aXZlRGF0YUgAEjoKB3Bhc3NpdmUYCyABKAsyJy5yYWNlcmVzdWx0LnViaWRp",
            "dW0uUGFzc2luZy5QYXNzaXZlRGF0YUgAEjgKBm1hcmtlchgNIAEoCzImLnJh",
            "Y2VyZXN1bHQudWJpZGl1bS5QYXNzaW5nLk1hcmtlckRhdGFIABoeCgJObxIM",
            "CgRmaWxlGAEgASgNEgoKAm5vGAIgASgNGkgKA1NyYxIRCglkZXZpY2VfaWQY",
            "ASABKAkSEwoLZGV2aWNlX25hbWUYAiABKAkSDQoFaW5wdXQYAyABKAkSCgoC",
            "bm8YBCABKA0aUAoKQWN0aXZlRGF0YRIRCglsb29wX29ubHkYASABKAgSDwoH",
            "bG9vcF9pZBgCIAEoDRIPCgdjaGFubmVsGAMgASgNEg0KBWZsYWdzGAQgASgN",
            "Gg0KC1Bhc3NpdmVEYXRhGi4KCk1hcmtlckRhdGESDwoHbG9vcF9pZBgCIAEo",
            "DRIPCgdjaGFubmVsGAMgASgNQgYKBGRhdGFCCwoJX2xvY2F0aW9uQilaEnJh",
            "Y2VyZXN1bHQvdWJpZGl1baoCElJhY2VSZXN1bHQuVWJpZGl1bWIGcHJvdG8z"));
      // Reading CommonReflection.Descriptor and TransponderReflection.Descriptor here builds those
      // dependencies first. Passing gets twelve property names matched to its fields in order,
      // plus the oneof names Data and Location. PassiveData gets null because it has no fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::PelvaNor.Ubidium.CommonReflection.Descriptor, global::PelvaNor.Ubidium.TransponderReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Passing), global::PelvaNor.Ubidium.Passing.Parser, new[]{ "Id", "No", "Src", "Transponder", "Time", "Received", "Hits", "Rssi", "Location", "Active", "Passive", "Marker" }, new[]{ "Data", "Location" }, null, null, new pbr::GeneratedClrTypeInfo[] {
              new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Passing.Types.No), global::PelvaNor.Ubidium.Passing.Types.No.Parser, new[]{ "File", "No_" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Passing.Types.Src), global::PelvaNor.Ubidium.Passing.Types.Src.Parser, new[]{ "DeviceId", "DeviceName", "Input", "No" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Passing.Types.ActiveData), global::PelvaNor.Ubidium.Passing.Types.ActiveData.Parser, new[]{ "LoopOnly", "LoopId", "Channel", "Flags" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Passing.Types.PassiveData), global::PelvaNor.Ubidium.Passing.Types.PassiveData.Parser, null, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Passing.Types.MarkerData), global::PelvaNor.Ubidium.Passing.Types.MarkerData.Parser, new[]{ "LoopId", "Channel" }, null, null, null, null)
            })
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
