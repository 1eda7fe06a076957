/*
 * Builds the protobuf file descriptor for status.proto and exposes it so that Google.Protobuf
 * reflection can map the schema onto the CLR types Status, Shout and the enums BatteryState,
 * PowerSource and ElementStatus. A static constructor decodes an embedded Base64 schema into
 * bytes. It passes those bytes to FileDescriptor.FromGeneratedCode, along with the descriptors of
 * the files the schema depends on and a tree of type info that pairs each message with its parser
 * and property names. The result is stored once in a private static field and read through the
 * Descriptor property.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace PelvaNor.Ubidium {

  /// <summary>Holder for reflection information generated from status.proto</summary>
  public static class StatusReflection {

    #region Descriptor
    /// <summary>File descriptor for status.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The runtime completes the static constructor before this getter first runs, so a
      // successful build is always visible here. If building failed, every access throws
      // TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor and never again. All callers therefore share one
    /// descriptor instance, and message descriptors reached through it are the same objects on
    /// every access.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The CLR runs this at most once, under its own lock, on first use of the class. Concurrent
    /// first readers of Descriptor wait for it rather than seeing a half-built value.
    /// </summary>
    static StatusReflection() {
      // The pieces must be joined before decoding, because a piece taken alone need not end on a
      // four-character Base64 boundary. FromBase64String throws FormatException on malformed
      // input, and that exception surfaces through the type initializer.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CgxzdGF0dXMucHJvdG8SEnJhY2VyZXN1bHQudWJpZGl1bRoMY29tbW9uLnBy",
            "b3RvGh5nb29nbGUvcHJvdG9idWYvZHVyYXRpb24ucHJvdG8iohUKBlN0YXR1",
            "cxImCgR0aW1lGAEgASgLMhgucmFjZXJlc3VsdC51YmlkaXVtLlRpbWUSDwoC",
            "aWQYAiABKAlIAIgBARIRCgRuYW1lGAMgASgJSAGIAQESFAoHdmVyc2lvbhgE",
            "IAEoCUgCiAEBEhQKB2N1c3Rfbm8YBSABKA1IA4gBARIXCgpwYXNzaW5nX2lk",
            "GAYgASgESASIAQESPQoKcGFzc2luZ19ubxgHIAEoCzIkLnJhY2VyZXN1bHQu",
            "dWJpZGl1bS5TdGF0dXMuUGFzc2luZ05vSAWIAQESPwoPYWN0aXZlX2ludGVy",
            "bmFsGAggASgLMiEucmFjZXJlc3VsdC51YmlkaXVtLlN0YXR1cy5BY3RpdmVI",
            "BogBARI4CgdwYXNzaXZlGAkgASgLMiIucmFjZXJlc3VsdC51YmlkaXVtLlN0",
            "YXR1cy5QYXNzaXZlSAeIAQESMAoDZ3BzGAogASgLMh4ucmFjZXJlc3VsdC51",
            "YmlkaXVtLlN0YXR1cy5HUFNICIgBARJCCg1iYXR0ZXJ5X3Nsb3QxGAsgASgL",
            "MiYucmFjZXJlc3VsdC51YmlkaXVtLlN0YXR1cy5CYXR0ZXJ5U2xvdEgJiAEB",
            "EkIKDWJhdHRlcnlfc2xvdDIYDCABKAsyJi5yYWNlcmVzdWx0LnViaWRpdW0u",
            "U3RhdHVzLkJhdHRlcnlTbG90SAqIAQESGAoLdGVtcGVyYXR1cmUYDSABKAFI",
            "C4gBARI0CgVwb3dlchgOIAEoCzIgLnJhY2VyZXN1bHQudWJpZGl1bS5TdGF0",
            "dXMuUG93ZXJIDIgBARo/CglQYXNzaW5nTm8SEQoEZmlsZRgBIAEoDUgAiAEB",
            "Eg8KAm5vGAIgASgNSAGIAQFCBwoFX2ZpbGVCBQoDX25vGvEHCgZBY3RpdmUS",
            "NgoEc2VsZhgBIAEoCzIoLnJhY2VyZXN1bHQudWJpZGl1bS5TdGF0dXMuQWN0",
            "aXZlLkJlYWNvbhI9CgZvdGhlcnMYAiADKAsyLS5yYWNlcmVzdWx0LnViaWRp",
            "dW0uU3RhdHVzLkFjdGl2ZS5PdGhlcnNFbnRyeRqyBQoGQmVhY29uEhQKB2No",
            "YW5uZWwYAiABKA1IAIgBARIUCgdsb29wX2lkGAMgASgNSAGIAQESEgoFcG93",
            "ZXIYBCABKA1IAogBARIYCgtsb29wX3N0YXR1cxgFIAEoDUgDiAEBEjAKCWxh",
            "c3Rfc2VlbhgGIAEoCzIYLnJhY2VyZXN1bHQudWJpZGl1bS5UaW1lSASIAQES",
            "EQoEbW9kZRgHIAEoDUgFiAEBEhYKCXBvd2VyX2NvbhgIIAEoDUgGiAEBEhkK",
            "DHBvd2VyX3N0YXR1cxgJIAEoDUgHiAEBEhkKDGJlYWNvbl9pbmRleBgKIAEo",
            "DUgIiAEBEhkKDGNoX25vaXNlX2F2ZxgLIAEoDUgJiAEBEhYKCXRyYW5zX2xx",
            "aRgMIAEoDUgKiAEBEiAKE3RyYW5zX2VuZXJneV9kZXRlY3QYDSABKA1IC4gB",
            "ARIXCgpiZWFjb25fbHFpGA4gASgNSAyIAQESIQoUYmVhY29uX2VuZXJneV9k",
            "ZXRlY3QYDyABKA1IDYgBARIVCghtb2RlX2JveBgTIAEoDUgOiAEBEhgKC3Rl",
            "bXBlcmF0dXJlGBQgASgFSA+IAQFCCgoIX2NoYW5uZWxCCgoIX2xvb3BfaWRC",
            "CAoGX3Bvd2VyQg4KDF9sb29wX3N0YXR1c0IMCgpfbGFzdF9zZWVuQgcKBV9t",
            "b2RlQgwKCl9wb3dlcl9jb25CDwoNX3Bvd2VyX3N0YXR1c0IPCg1fYmVhY29u",
            "X2luZGV4Qg8KDV9jaF9ub2lzZV9hdmdCDAoKX3RyYW5zX2xxaUIWChRfdHJh",
            "bnNfZW5lcmd5X2RldGVjdEINCgtfYmVhY29uX2xxaUIXChVfYmVhY29uX2Vu",
            "ZXJneV9kZXRlY3RCCwoJX21vZGVfYm94Qg4KDF90ZW1wZXJhdHVyZUoECAEQ",
            "AhpaCg5PcHRpb25hbEJlYWNvbhI9CgZiZWFjb24YASABKAsyKC5yYWNlcmVz",
            "dWx0LnViaWRpdW0uU3RhdHVzLkFjdGl2ZS5CZWFjb25IAIgBAUIJCgdfYmVh",
            "Y29uGl8KC090aGVyc0VudHJ5EgsKA2tleRgBIAEoDRI/CgV2YWx1ZRgCIAEo",
            "CzIwLnJhY2VyZXN1bHQudWJpZGl1bS5TdGF0dXMuQWN0aXZlLk9wdGlvbmFs",
            "QmVhY29uOgI4ARqyAwoHUGFzc2l2ZRJCCghlbGVtZW50cxgCIAMoCzIwLnJh",
            "Y2VyZXN1bHQudWJpZGl1bS5TdGF0dXMuUGFzc2l2ZS5FbGVtZW50c0VudHJ5",
            "GpYBCgdFbGVtZW50EhUKCHBvc2l0aW9uGAIgASgNSACIAQESFgoJc3RyaW5n",
            "X25vGAMgASgNSAGIAQESNgoGc3RhdHVzGAQgASgOMiEucmFjZXJlc3VsdC51",
            "YmlkaXVtLkVsZW1lbnRTdGF0dXNIAogBAUILCglfcG9zaXRpb25CDAoKX3N0",
            "cmluZ19ub0IJCgdfc3RhdHVzGl8KD09wdGlvbmFsRWxlbWVudBJACgdlbGVt",
            "ZW50GAEgASgLMioucmFjZXJlc3VsdC51YmlkaXVtLlN0YXR1cy5QYXNzaXZl",
            "LkVsZW1lbnRIAIgBAUIKCghfZWxlbWVudBpjCg1FbGVtZW50c0VudHJ5EgsK",
            "A2tleRgBIAEoDRJBCgV2YWx1ZRgCIAEoCzIyLnJhY2VyZXN1bHQudWJpZGl1",
            "bS5TdGF0dXMuUGFzc2l2ZS5PcHRpb25hbEVsZW1lbnQ6AjgBSgQIARACGlEK",
            "A0dQUxIQCgZub19maXgYASABKAhIABIwCghsb2NhdGlvbhgCIAEoCzIcLnJh",
            "Y2VyZXN1bHQudWJpZGl1bS5Mb2NhdGlvbkgAQgYKBGRhdGEarAEKC0JhdHRl",
            "cnlEYXRhEhIKBWxldmVsGAEgASgNSACIAQESMQoJcmVtYWluaW5nGAIgASgL",
            "MhkuZ29vZ2xlLnByb3RvYnVmLkR1cmF0aW9uSAGIAQESNAoFc3RhdGUYAyAB",
            "KA4yIC5yYWNlcmVzdWx0LnViaWRpdW0uQmF0dGVyeVN0YXRlSAKIAQFCCAoG",
            "X2xldmVsQgwKCl9yZW1haW5pbmdCCAoGX3N0YXRlGmEKC0JhdHRlcnlTbG90",
            "Eg8KBWVtcHR5GAEgASgISAASOQoHYmF0dGVyeRgCIAEoCzImLnJhY2VyZXN1",
            "bHQudWJpZGl1bS5TdGF0dXMuQmF0dGVyeURhdGFIAEIGCgRkYXRhGkgKBVBv",
            "d2VyEjQKBnNvdXJjZRgBIAEoDjIfLnJhY2VyZXN1bHQudWJpZGl1bS5Qb3dl",
            "clNvdXJjZUgAiAEBQgkKB19zb3VyY2VCBQoDX2lkQgcKBV9uYW1lQgoKCF92",
            "ZXJzaW9uQgoKCF9jdXN0X25vQg0KC19wYXNzaW5nX2lkQg0KC19wYXNzaW5nX25v",
            "QhIKEF9hY3RpdmVfaW50ZXJuYWxCCgoIX3Bhc3NpdmVCBgoEX2dwc0IQCg5f",
            "YmF0dGVyeV9zbG90MUIQCg5fYmF0dGVyeV9zbG90MkIOCgxfdGVtcGVyYXR1",
            "cmVCCAoGX3Bvd2VyIkQKBVNob3V0EioKBnN0YXR1cxgBIAEoCzIaLnJhY2Vy",
            "ZXN1bHQudWJpZGl1bS5TdGF0dXMSDwoHYWRkcmVzcxgCIAEoCSqAAQoMQmF0",
            "dGVyeVN0YXRlEh0KGUJBVFRFUllfU1RBVEVfVU5TUEVDSUZJRUQQABIdChlC",
            "QVRURVJZX1NUQVRFX0RJU0NIQVJHSU5HEAESGgoWQkFUVEVSWV9TVEFURV9D",
            "SEFSR0lORxACEhYKEkJBVFRFUllfU1RBVEVfSURMRRADKpoBCgtQb3dlclNv",
            "dXJjZRIcChhQT1dFUl9TT1VSQ0VfVU5TUEVDSUZJRUQQABIVChFQT1dFUl9T",
            "T1VSQ0VfTk9ORRABEhMKD1BPV0VSX1NPVVJDRV9BQxACEhMKD1BPV0VSX1NP",
            "VVJDRV9EQxADEhYKElBPV0VSX1NPVVJDRV9VU0JQRBAEEhQKEFBPV0VSX1NP",
            "VVJDRV9QT0UQBSqTAQoNRWxlbWVudFN0YXR1cxIaChZFTEVNRU5UX1NUQVRV",
            "U19VTktOT1dOEAASFQoRRUxFTUVOVF9TVEFUVVNfT0sQARIWChJFTEVNRU5U",
            "X1NUQVRVU19CQUQQAhIXChNFTEVNRU5UX1NUQVRVU19NVVRFEAMSHgoaRUxF",
            "TUVOVF9TVEFUVVNfVU5BVkFJTEFCTEUQBEIpWhJyYWNlcmVzdWx0L3ViaWRp",
            "dW2qAhJSYWNlUmVzdWx0LlViaWRpdW1iBnByb3RvMw=="));
      // Each dependency is obtained by reading its own Descriptor property, which forces
      // CommonReflection and DurationReflection to initialize before this descriptor is built. The
      // type info lists enums first, then messages in schema order. Each message entry gives its
      // CLR type, parser, property names in field order, and oneof names. Status lists every
      // property but Time as a oneof, which gives those fields presence tracking. GPS and
      // BatterySlot each have a real oneof named Data over two alternatives. The trailing null in
      // the nested lists of Active and Passive stands for their map entry messages, which have no
      // CLR type. Shout has no oneofs.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::PelvaNor.Ubidium.CommonReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.DurationReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::PelvaNor.Ubidium.BatteryState), typeof(global::PelvaNor.Ubidium.PowerSource), typeof(global::PelvaNor.Ubidium.ElementStatus), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status), global::PelvaNor.Ubidium.Status.Parser, new[]{ "Time", "Id", "Name", "Version", "CustNo", "PassingId", "PassingNo", "ActiveInternal", "Passive", "Gps", "BatterySlot1", "BatterySlot2", "Temperature", "Power" }, new[]{ "Id", "Name", "Version", "CustNo", "PassingId", "PassingNo", "ActiveInternal", "Passive", "Gps", "BatterySlot1", "BatterySlot2", "Temperature", "Power" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status.Types.PassingNo), global::PelvaNor.Ubidium.Status.Types.PassingNo.Parser, new[]{ "File", "No" }, new[]{ "File", "No" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status.Types.Active), global::PelvaNor.Ubidium.Status.Types.Active.Parser, new[]{ "Self", "Others" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status.Types.Active.Types.Beacon), global::PelvaNor.Ubidium.Status.Types.Active.Types.Beacon.Parser, new[]{ "Channel", "LoopId", "Power", "LoopStatus", "LastSeen", "Mode", "PowerCon", "PowerStatus", "BeaconIndex", "ChNoiseAvg", "TransLqi", "TransEnergyDetect", "BeaconLqi", "BeaconEnergyDetect", "ModeBox", "Temperature" }, new[]{ "Channel", "LoopId", "Power", "LoopStatus", "LastSeen", "Mode", "PowerCon", "PowerStatus", "BeaconIndex", "ChNoiseAvg", "TransLqi", "TransEnergyDetect", "BeaconLqi", "BeaconEnergyDetect", "ModeBox", "Temperature" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status.Types.Active.Types.OptionalBeacon), global::PelvaNor.Ubidium.Status.Types.Active.Types.OptionalBeacon.Parser, new[]{ "Beacon" }, new[]{ "Beacon" }, null, null, null),
            null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status.Types.Passive), global::PelvaNor.Ubidium.Status.Types.Passive.Parser, new[]{ "Elements" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status.Types.Passive.Types.Element), global::PelvaNor.Ubidium.Status.Types.Passive.Types.Element.Parser, new[]{ "Position", "StringNo", "Status" }, new[]{ "Position", "StringNo", "Status" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status.Types.Passive.Types.OptionalElement), global::PelvaNor.Ubidium.Status.Types.Passive.Types.OptionalElement.Parser, new[]{ "Element" }, new[]{ "Element" }, null, null, null),
            null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status.Types.GPS), global::PelvaNor.Ubidium.Status.Types.GPS.Parser, new[]{ "NoFix", "Location" }, new[]{ "Data" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status.Types.BatteryData), global::PelvaNor.Ubidium.Status.Types.BatteryData.Parser, new[]{ "Level", "Remaining", "State" }, new[]{ "Level", "Remaining", "State" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status.Types.BatterySlot), global::PelvaNor.Ubidium.Status.Types.BatterySlot.Parser, new[]{ "Empty", "Battery" }, new[]{ "Data" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Status.Types.Power), global::PelvaNor.Ubidium.Status.Types.Power.Parser, new[]{ "Source" }, new[]{ "Source" }, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::PelvaNor.Ubidium.Shout), global::PelvaNor.Ubidium.Shout.Parser, new[]{ "Status", "Address" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
