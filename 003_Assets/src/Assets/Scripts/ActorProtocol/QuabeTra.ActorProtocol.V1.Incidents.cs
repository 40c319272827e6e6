#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace QuabeTra.ActorProtocol.V1 {

  public static partial class IncidentsReflection {

    #region Descriptor
    /// <summary>
    /// The single entry point to the file-level descriptor. Reading it first runs the static
    /// constructor, so a caller never sees the field before it is assigned. If that constructor
    /// throws, for example on a corrupt embedded string, every later access to this type fails with
    /// a TypeInitializationException instead of retrying.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned in the static constructor and read by all 26 message Descriptor getters below.
    /// Those getters only index into its MessageTypes, so all of them share one descriptor object.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The CLR runs a static constructor at most once and before any static member of the type is
    /// used, so initialization needs no locking. The order inside is fixed: the bytes must be
    /// decoded before FromGeneratedCode can parse them and link them to the CLR types.
    /// </summary>
    static IncidentsReflection() {
      // The Base64 text is split into many literals that string.Concat joins back into one string
      // before decoding. The chunks only decode correctly when joined in exactly this order.
      // Changing any character can make FromBase64String throw a FormatException, or yield bytes
      // that FromGeneratedCode then fails to parse.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CipleHRlbnNpb25zL2FnZW50c19hcmVuYS92MS9pbmNpZGVudHMucHJvdG8S",
            "IGFjdG9yLmV4dGVuc2lvbnMuYWdlbnRzX2FyZW5hLnYxIqUBChJPd25Sb2xl",
            "T2JzZXJ2YXRpb24SEAoIYWN0b3JfaWQYASABKAkSOAoEcm9sZRgCIAEoDjIq",
            "LmFjdG9yLmV4dGVuc2lvbnMuYWdlbnRzX2FyZW5hLnYxLkNyZXdSb2xlEhgK",
            "EHNlbGVjdGlvbl9sb2NrZWQYAyABKAgSEAoIbWF0Y2hfaWQYBCABKAkSFwoP",
            "c2VydmVyX3JldmlzaW9uGAUgASgEInEKDUR1dHlSb2xlRW50cnkSEAoIYWN0",
            "b3JfaWQYASABKAkSFAoMZGlzcGxheV9uYW1lGAIgASgJEjgKBHJvbGUYAyAB",
            "KA4yKi5hY3Rvci5leHRlbnNpb25zLmFnZW50c19hcmVuYS52MS5DcmV3Um9s",
            "ZSKEAQoVRHV0eVJvc3Rlck9ic2VydmF0aW9uEkAKB2VudHJpZXMYASADKAsy",
            "Ly5hY3Rvci5leHRlbnNpb25zLmFnZW50c19hcmVuYS52MS5EdXR5Um9sZUVu",
            "dHJ5EhAKCG1hdGNoX2lkGAIgASgJEhcKD3NlcnZlcl9yZXZpc2lvbhgDIAEo",
            "BCJ3ChFTZWxlY3RSb2xlQ29tbWFuZBI4CgRyb2xlGAEgASgOMiouYWN0b3Iu",
            "ZXh0ZW5zaW9ucy5hZ2VudHNfYXJlbmEudjEuQ3Jld1JvbGUSFgoOY29ycmVs",
            "YXRpb25faWQYAiABKAkSEAoIbWF0Y2hfaWQYAyABKAkiwAEKD1JvbGVSZXN1",
            "bHRFdmVudBIWCg5jb3JyZWxhdGlvbl9pZBgBIAEoCRIQCghhY2NlcHRlZBgC",
            "IAEoCBITCgtyZWFzb25fY29kZRgDIAEoCRJDCgVzdGF0ZRgEIAEoCzI0LmFj",
            "dG9yLmV4dGVuc2lvbnMuYWdlbnRzX2FyZW5hLnYxLk93blJvbGVPYnNlcnZh",
            "dGlvbhIQCghtYXRjaF9pZBgFIAEoCRIXCg9zZXJ2ZXJfcmV2aXNpb24YBiAB",
            "KAQi1AMKF0Nvb2xpbmdTdGF0ZU9ic2VydmF0aW9uEhMKC2luY2lkZW50X2lk",
            "GAEgASgJEkcKDmNvb2xpbmdfc3RhdHVzGAIgASgOMi8uYWN0b3IuZXh0ZW5z",
            "aW9ucy5hZ2VudHNfYXJlbmEudjEuQ29vbGluZ1N0YXR1cxJJCg9pbmNpZGVu",
            "dF9zdGF0dXMYAyABKA4yMC5hY3Rvci5leHRlbnNpb25zLmFnZW50c19hcmVu",
            "YS52MS5JbmNpZGVudFN0YXR1cxJDCghzZXZlcml0eRgEIAEoDjIxLmFjdG9y",
            "LmV4dGVuc2lvbnMuYWdlbnRzX2FyZW5hLnYxLkNvb2xpbmdTZXZlcml0eRIT",
            "Cgtsb2NhdGlvbl9pZBgFIAEoCRIbChNkZXRlY3RlZF9hdF91bml4X21zGAYg",
            "ASgDEhoKEmV4cGlyZXNfYXRfdW5peF9tcxgHIAEoAxIYChByZXBvcnRfdmFs",
            "aWRhdGVkGAggASgIEiMKG3JlcGFpcl9jb21wbGV0ZXNfYXRfdW5peF9tcxgJ",
            "IAEoAxIXCg9zZXJ2ZXJfcmV2aXNpb24YCiABKAQSEAoIbWF0Y2hfaWQYCyAB",
            "KAkSEwoLcmVhc29uX2NvZGUYDCABKAkiYAoUSW5jaWRlbnRTdGFydGVkRXZl",
            "bnQSSAoFc3RhdGUYASABKAsyOS5hY3Rvci5leHRlbnNpb25zLmFnZW50c19h",
            "cmVuYS52MS5Db29saW5nU3RhdGVPYnNlcnZhdGlvbiJgChRJbmNpZGVudENo",
            "YW5nZWRFdmVudBJICgVzdGF0ZRgBIAEoCzI5LmFjdG9yLmV4dGVuc2lvbnMu",
            "YWdlbnRzX2FyZW5hLnYxLkNvb2xpbmdTdGF0ZU9ic2VydmF0aW9uIuYCChJF",
            "dmlkZW5jZVByb3ZlbmFuY2USEwoLZXZpZGVuY2VfaWQYASABKAkSEwoLaW5j",
            "aWRlbnRfaWQYAiABKAkSGAoQc291cmNlX2VudGl0eV9pZBgDIAEoCRIbChNv",
            "YnNlcnZlZF9hdF91bml4X21zGAQgASgDEhoKEmV4cGlyZXNfYXRfdW5peF9t",
            "cxgFIAEoAxIXCg9zZXJ2ZXJfcmV2aXNpb24YBiABKAQSEAoIbWF0Y2hfaWQY",
            "ByABKAkSGgoScmVjaXBpZW50X2FjdG9yX2lkGAggASgJEkIKDnJlY2lwaWVu",
            "dF9yb2xlGAkgASgOMiouYWN0b3IuZXh0ZW5zaW9ucy5hZ2VudHNfYXJlbmEu",
            "djEuQ3Jld1JvbGUSSAoKdmlzaWJpbGl0eRgKIAEoDjI0LmFjdG9yLmV4dGVu",
            "c2lvbnMuYWdlbnRzX2FyZW5hLnYxLkV2aWRlbmNlVmlzaWJpbGl0eSI2Cg5Q",
            "cmVzc3VyZVNhbXBsZRISCgphdF91bml4X21zGAEgASgDEhAKCHByZXNzdXJl",
            "GAIgASgBIt8CChJEaWFnbm9zdGljRXZpZGVuY2USSAoKcHJvdmVuYW5jZRgB",
            "IAEoCzI0LmFjdG9yLmV4dGVuc2lvbnMuYWdlbnRzX2FyZW5hLnYxLkV2aWRl",
            "bmNlUHJvdmVuYW5jZRITCgtjaXJjdWl0X3JlZhgCIAEoCRIkChxmYWlsdXJl",
            "X3dpbmRvd19zdGFydF91bml4X21zGAMgASgDEiIKGmZhaWx1cmVfd2luZG93",
            "X2VuZF91bml4X21zGAQgASgDEkEKB3NhbXBsZXMYBSADKAsyMC5hY3Rvci5l",
            "eHRlbnNpb25zLmFnZW50c19hcmVuYS52MS5QcmVzc3VyZVNhbXBsZRIWCg5l",
            "cXVpcG1lbnRfd2VhchgGIAEoARIiChpjb250cm9sbGVyX3JldmlzaW9uX2Jl",
            "Zm9yZRgHIAEoBBIhChljb250cm9sbGVyX3JldmlzaW9uX2FmdGVyGAggASgE",
            "IskCChFNYWludGVuYW5jZVJlY29yZBIRCglyZWNvcmRfaWQYASABKAkSGAoQ",
            "c291cmNlX2VudGl0eV9pZBgCIAEoCRITCgtjaXJjdWl0X3JlZhgDIAEoCRIc",
            "ChR3aW5kb3dfc3RhcnRfdW5peF9tcxgEIAEoAxIaChJ3aW5kb3dfZW5kX3Vu",
            "aXhfbXMYBSABKAMSPQoGYWN0aW9uGAYgASgOMi0uYWN0b3IuZXh0ZW5zaW9u",
            "cy5hZ2VudHNfYXJlbmEudjEuQXVkaXRBY3Rpb24SEAoIYWN0b3JfaWQYByAB",
            "KAkSHQoVaW50ZXJhY3Rpb25fY29uZmlybWVkGAggASgIEiEKGXByaW9yX2Nv",
            "bnRyb2xsZXJfcmV2aXNpb24YCSABKAQSJQodcmVzdWx0aW5nX2NvbnRyb2xs",
            "ZXJfcmV2aXNpb24YCiABKAQiqgIKEFNlY3VyaXR5RXZpZGVuY2USSAoKcHJv",
            "dmVuYW5jZRgBIAEoCzI0LmFjdG9yLmV4dGVuc2lvbnMuYWdlbnRzX2FyZW5h",
            "LnYxLkV2aWRlbmNlUHJvdmVuYW5jZRJECgdyZWNvcmRzGAIgAygLMjMuYWN0",
            "b3IuZXh0ZW5zaW9ucy5hZ2VudHNfYXJlbmEudjEuTWFpbnRlbmFuY2VSZWNv",
            "cmQSJQodY292ZXJhZ2Vfd2luZG93X3N0YXJ0X3VuaXhfbXMYAyABKAMSIwob",
            "Y292ZXJhZ2Vfd2luZG93X2VuZF91bml4X21zGAQgASgDEiQKHGNvbXBsZXRl",
            "X2Zvcl9saXN0ZWRfY2lyY3VpdHMYBSABKAgSFAoMY2lyY3VpdF9yZWZzGAYg",
            "AygJIrkCCh9Pd25JbnZlc3RpZ2F0aW9uVmlld09ic2VydmF0aW9uEhoKEnJl",
            "Y2lwaWVudF9hY3Rvcl9pZBgBIAEoCRITCgtpbmNpZGVudF9pZBgCIAEoCRIQ",
            "CghtYXRjaF9pZBgDIAEoCRIXCg9zZXJ2ZXJfcmV2aXNpb24YBCABKAQSSgoK",
            "ZGlhZ25vc3RpYxgFIAEoCzI0LmFjdG9yLmV4dGVuc2lvbnMuYWdlbnRzX2Fy",
            "ZW5hLnYxLkRpYWdub3N0aWNFdmlkZW5jZUgAEkYKCHNlY3VyaXR5GAYgASgL",
            "MjIuYWN0b3IuZXh0ZW5zaW9ucy5hZ2VudHNfYXJlbmEudjEuU2VjdXJpdHlF",
            "dmlkZW5jZUgAEhoKEmV4cGlyZXNfYXRfdW5peF9tcxgHIAEoA0IKCghldmlk",
            "ZW5jZSJWChVJbnNwZWN0Q29vbGluZ0NvbW1hbmQSEwoLaW5jaWRlbnRfaWQY",
            "ASABKAkSFgoOY29ycmVsYXRpb25faWQYAiABKAkSEAoIbWF0Y2hfaWQYAyAB",
            "KAkiXgodSW5zcGVjdFNlY3VyaXR5UmVjb3Jkc0NvbW1hbmQSEwoLaW5jaWRl",
            "bnRfaWQYASABKAkSFgoOY29ycmVsYXRpb25faWQYAiABKAkSEAoIbWF0Y2hf",
            "aWQYAyABKAkigwIKF0RpYWdub3N0aWNFdmlkZW5jZUV2ZW50EhYKDmNvcnJl",
            "bGF0aW9uX2lkGAEgASgJEhAKCGFjY2VwdGVkGAIgASgIEhMKC3JlYXNvbl9j",
            "b2RlGAMgASgJEkYKCGV2aWRlbmNlGAQgASgLMjQuYWN0b3IuZXh0ZW5zaW9u",
            "cy5hZ2VudHNfYXJlbmEudjEuRGlhZ25vc3RpY0V2aWRlbmNlEhAKCG1hdGNo",
            "X2lkGAUgASgJEhoKEmV4cGlyZXNfYXRfdW5peF9tcxgGIAEoAxIaChJyZWNp",
            "cGllbnRfYWN0b3JfaWQYByABKAkSFwoPc2VydmVyX3JldmlzaW9uGAggASgE",
            "Iv8BChVTZWN1cml0eUV2aWRlbmNlRXZlbnQSFgoOY29ycmVsYXRpb25faWQY",
            "ASABKAkSEAoIYWNjZXB0ZWQYAiABKAgSEwoLcmVhc29uX2NvZGUYAyABKAkS",
            "RAoIZXZpZGVuY2UYBCABKAsyMi5hY3Rvci5leHRlbnNpb25zLmFnZW50c19h",
            "cmVuYS52MS5TZWN1cml0eUV2aWRlbmNlEhAKCG1hdGNoX2lkGAUgASgJEhoK",
            "EmV4cGlyZXNfYXRfdW5peF9tcxgGIAEoAxIaChJyZWNpcGllbnRfYWN0b3Jf",
            "aWQYByABKAkSFwoPc2VydmVyX3JldmlzaW9uGAggASgEInUKFFJlcGFpckNv",
            "b2xpbmdDb21tYW5kEhMKC2luY2lkZW50X2lkGAEgASgJEh4KFmRpYWdub3N0",
            "aWNfZXZpZGVuY2VfaWQYAiABKAkSFgoOY29ycmVsYXRpb25faWQYAyABKAkS",
            "EAoIbWF0Y2hfaWQYBCABKAkiWwoaQ2FuY2VsQ29vbGluZ1JlcGFpckNvbW1h",
            "bmQSEwoLaW5jaWRlbnRfaWQYASABKAkSFgoOY29ycmVsYXRpb25faWQYAiAB",
            "KAkSEAoIbWF0Y2hfaWQYAyABKAkiWwoaQ2FuY2VsSW52ZXN0aWdhdGlvbkNv",
            "bW1hbmQSEwoLaW5jaWRlbnRfaWQYASABKAkSFgoOY29ycmVsYXRpb25faWQY",
            "AiABKAkSEAoIbWF0Y2hfaWQYAyABKAkiWwoaTWFpbnRlbmFuY2VPdmVycmlk",
            "ZUNvbW1hbmQSEwoLY2lyY3VpdF9yZWYYASABKAkSFgoOY29ycmVsYXRpb25f",
            "aWQYAiABKAkSEAoIbWF0Y2hfaWQYAyABKAki4gEKIFN1Ym1pdEludmVzdGln",
            "YXRpb25SZXBvcnRDb21tYW5kEhMKC2luY2lkZW50X2lkGAEgASgJEkkKD3By",
            "b3Bvc2VkX29yaWdpbhgCIAEoDjIwLmFjdG9yLmV4dGVuc2lvbnMuYWdlbnRz",
            "X2FyZW5hLnYxLlByb3Bvc2VkT3JpZ2luEh8KF3N1cHBvcnRpbmdfZXZpZGVu",
            "Y2VfaWRzGAMgAygJEhMKC2V4cGxhbmF0aW9uGAQgASgJEhYKDmNvcnJlbGF0",
            "aW9uX2lkGAUgASgJEhAKCG1hdGNoX2lkGAYgASgJIrkCChFSZXBhaXJSZXN1",
            "bHRFdmVudBIWCg5jb3JyZWxhdGlvbl9pZBgBIAEoCRIQCghhY2NlcHRlZBgC",
            "IAEoCBITCgtyZWFzb25fY29kZRgDIAEoCRITCgtpbmNpZGVudF9pZBgEIAEo",
            "CRIRCgljb21wbGV0ZWQYBSABKAgSRwoOY29vbGluZ19zdGF0dXMYBiABKA4y",
            "Ly5hY3Rvci5leHRlbnNpb25zLmFnZW50c19hcmVuYS52MS5Db29saW5nU3Rh",
            "dHVzEkkKD2luY2lkZW50X3N0YXR1cxgHIAEoDjIwLmFjdG9yLmV4dGVuc2lv",
            "bnMuYWdlbnRzX2FyZW5hLnYxLkluY2lkZW50U3RhdHVzEhcKD3NlcnZlcl9y",
            "ZXZpc2lvbhgIIAEoBBIQCghtYXRjaF9pZBgJIAEoCSL+AQoYSW52ZXN0aWdh",
            "dGlvblJlc3VsdEV2ZW50EhYKDmNvcnJlbGF0aW9uX2lkGAEgASgJEhAKCGFj",
            "Y2VwdGVkGAIgASgIEhMKC3JlYXNvbl9jb2RlGAMgASgJEhMKC2luY2lkZW50",
            "X2lkGAQgASgJEhgKEHJlcG9ydF92YWxpZGF0ZWQYBSABKAgSSQoPaW5jaWRl",
            "bnRfc3RhdHVzGAYgASgOMjAuYWN0b3IuZXh0ZW5zaW9ucy5hZ2VudHNfYXJl",
            "bmEudjEuSW5jaWRlbnRTdGF0dXMSFwoPc2VydmVyX3JldmlzaW9uGAcgASgE",
            "EhAKCG1hdGNoX2lkGAggASgJIvACChlJbmNpZGVudEFjdGlvblJlc3VsdEV2",
            "ZW50EhYKDmNvcnJlbGF0aW9uX2lkGAEgASgJEkAKBmFjdGlvbhgCIAEoDjIw",
            "LmFjdG9yLmV4dGVuc2lvbnMuYWdlbnRzX2FyZW5hLnYxLkluY2lkZW50QWN0",
            "aW9uEhAKCGFjY2VwdGVkGAMgASgIEhMKC3JlYXNvbl9jb2RlGAQgASgJEhMK",
            "C2luY2lkZW50X2lkGAUgASgJEkcKDmNvb2xpbmdfc3RhdHVzGAYgASgOMi8u",
            "YWN0b3IuZXh0ZW5zaW9ucy5hZ2VudHNfYXJlbmEudjEuQ29vbGluZ1N0YXR1",
            "cxJJCg9pbmNpZGVudF9zdGF0dXMYByABKA4yMC5hY3Rvci5leHRlbnNpb25z",
            "LmFnZW50c19hcmVuYS52MS5JbmNpZGVudFN0YXR1cxIXCg9zZXJ2ZXJfcmV2",
            "aXNpb24YCCABKAQSEAoIbWF0Y2hfaWQYCSABKAkqaAoIQ3Jld1JvbGUSGQoV",
            "Q1JFV19ST0xFX1VOU1BFQ0lGSUVEEAASEgoOQ1JFV19ST0xFX0NSRVcQARIW",
            "ChJDUkVXX1JPTEVfRU5HSU5FRVIQAhIVChFDUkVXX1JPTEVfU0hFUklGRhAD",
            "KqYBCg1Db29saW5nU3RhdHVzEh4KGkNPT0xJTkdfU1RBVFVTX1VOU1BFQ0lG",
            "SUVEEAASHgoaQ09PTElOR19TVEFUVVNfT1BFUkFUSU9OQUwQARIaChZDT09M",
            "SU5HX1NUQVRVU19GQUlMVVJFEAISHAoYQ09PTElOR19TVEFUVVNfUkVQQUlS",
            "SU5HEAMSGwoXQ09PTElOR19TVEFUVVNfUkVTVE9SRUQQBCrdAQoOSW5jaWRl",
            "bnRTdGF0dXMSHwobSU5DSURFTlRfU1RBVFVTX1VOU1BFQ0lGSUVEEAASGAoU",
            "SU5DSURFTlRfU1RBVFVTX05PTkUQARIaChZJTkNJREVOVF9TVEFUVVNfQUNU",
            "SVZFEAISHAoYSU5DSURFTlRfU1RBVFVTX1JFU09MVkVEEAMSGwoXSU5DSURF",
            "TlRfU1RBVFVTX0VYUElSRUQQBBIdChlJTkNJREVOVF9TVEFUVVNfQ0FOQ0VM",
            "TEVEEAUSGgoWSU5DSURFTlRfU1RBVFVTX0ZBSUxFRBAGKm8KD0Nvb2xpbmdT",
            "ZXZlcml0eRIgChxDT09MSU5HX1NFVkVSSVRZX1VOU1BFQ0lGSUVEEAASGwoX",
            "Q09PTElOR19TRVZFUklUWV9OT1JNQUwQARIdChlDT09MSU5HX1NFVkVSSVRZ",
            "X0VMRVZBVEVEEAIqrQEKDlByb3Bvc2VkT3JpZ2luEh8KG1BST1BPU0VEX09S",
            "SUdJTl9VTlNQRUNJRklFRBAAEiYKIlBST1BPU0VEX09SSUdJTl9NRUNIQU5J",
            "Q0FMX0ZBSUxVUkUQARInCiNQUk9QT1NFRF9PUklHSU5fTUFOVUFMX0lOVEVS",
            "RkVSRU5DRRACEikKJVBST1BPU0VEX09SSUdJTl9JTlNVRkZJQ0lFTlRfRVZJ",
            "REVOQ0UQAyqjAQoLQXVkaXRBY3Rpb24SHAoYQVVESVRfQUNUSU9OX1VOU1BF",
            "Q0lGSUVEEAASFwoTQVVESVRfQUNUSU9OX0FDQ0VTUxABEhgKFEFVRElUX0FD",
            "VElPTl9JTlNQRUNUEAISIAocQVVESVRfQUNUSU9OX0ZMT1dfQURKVVNUTUVO",
            "VBADEiEKHUFVRElUX0FDVElPTl9DT05UUk9MTEVSX0NIRUNLEAQqXwoSRXZp",
            "ZGVuY2VWaXNpYmlsaXR5EiMKH0VWSURFTkNFX1ZJU0lCSUxJVFlfVU5TUEVD",
            "SUZJRUQQABIkCiBFVklERU5DRV9WSVNJQklMSVRZX1JPTEVfUFJJVkFURRAB",
            "KqgBCg5JbmNpZGVudEFjdGlvbhIfChtJTkNJREVOVF9BQ1RJT05fVU5TUEVD",
            "SUZJRUQQABIoCiRJTkNJREVOVF9BQ1RJT05fTUFJTlRFTkFOQ0VfT1ZFUlJJ",
            "REUQARIhCh1JTkNJREVOVF9BQ1RJT05fQ0FOQ0VMX1JFUEFJUhACEigKJElO",
            "Q0lERU5UX0FDVElPTl9DQU5DRUxfSU5WRVNUSUdBVElPThADQh+qAhxBZ2Vu",
            "dHNBcmVuYS5BY3RvclByb3RvY29sLlYxYgZwcm90bzM="));
      // The empty dependency array means the descriptor resolves every referenced type within this
      // one file. The enum Type list and the message list are matched by position to the enums and
      // messages in the descriptor. In the message entries, each property-name array is also
      // matched by position to that message's fields to find the C# properties. Renaming a
      // property, or reordering any list without changing the descriptor, breaks reflection. The
      // null passed after the enum list means no extensions are registered.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] { typeof(global::QuabeTra.ActorProtocol.V1.CrewRole), typeof(global::QuabeTra.ActorProtocol.V1.CoolingStatus), typeof(global::QuabeTra.ActorProtocol.V1.IncidentStatus), typeof(global::QuabeTra.ActorProtocol.V1.CoolingSeverity), typeof(global::QuabeTra.ActorProtocol.V1.ProposedOrigin), typeof(global::QuabeTra.ActorProtocol.V1.AuditAction), typeof(global::QuabeTra.ActorProtocol.V1.EvidenceVisibility), typeof(global::QuabeTra.ActorProtocol.V1.IncidentAction), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.OwnRoleObservation), global::QuabeTra.ActorProtocol.V1.OwnRoleObservation.Parser, new[]{ "ActorId", "Role", "SelectionLocked", "MatchId", "ServerRevision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.DutyRoleEntry), global::QuabeTra.ActorProtocol.V1.DutyRoleEntry.Parser, new[]{ "ActorId", "DisplayName", "Role" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.DutyRosterObservation), global::QuabeTra.ActorProtocol.V1.DutyRosterObservation.Parser, new[]{ "Entries", "MatchId", "ServerRevision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.SelectRoleCommand), global::QuabeTra.ActorProtocol.V1.SelectRoleCommand.Parser, new[]{ "Role", "CorrelationId", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.RoleResultEvent), global::QuabeTra.ActorProtocol.V1.RoleResultEvent.Parser, new[]{ "CorrelationId", "Accepted", "ReasonCode", "State", "MatchId", "ServerRevision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.CoolingStateObservation), global::QuabeTra.ActorProtocol.V1.CoolingStateObservation.Parser, new[]{ "IncidentId", "CoolingStatus", "IncidentStatus", "Severity", "LocationId", "DetectedAtUnixMs", "ExpiresAtUnixMs", "ReportValidated", "RepairCompletesAtUnixMs", "ServerRevision", "MatchId", "ReasonCode" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.IncidentStartedEvent), global::QuabeTra.ActorProtocol.V1.IncidentStartedEvent.Parser, new[]{ "State" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.IncidentChangedEvent), global::QuabeTra.ActorProtocol.V1.IncidentChangedEvent.Parser, new[]{ "State" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.EvidenceProvenance), global::QuabeTra.ActorProtocol.V1.EvidenceProvenance.Parser, new[]{ "EvidenceId", "IncidentId", "SourceEntityId", "ObservedAtUnixMs", "ExpiresAtUnixMs", "ServerRevision", "MatchId", "RecipientActorId", "RecipientRole", "Visibility" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.PressureSample), global::QuabeTra.ActorProtocol.V1.PressureSample.Parser, new[]{ "AtUnixMs", "Pressure" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.DiagnosticEvidence), global::QuabeTra.ActorProtocol.V1.DiagnosticEvidence.Parser, new[]{ "Provenance", "CircuitRef", "FailureWindowStartUnixMs", "FailureWindowEndUnixMs", "Samples", "EquipmentWear", "ControllerRevisionBefore", "ControllerRevisionAfter" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.MaintenanceRecord), global::QuabeTra.ActorProtocol.V1.MaintenanceRecord.Parser, new[]{ "RecordId", "SourceEntityId", "CircuitRef", "WindowStartUnixMs", "WindowEndUnixMs", "Action", "ActorId", "InteractionConfirmed", "PriorControllerRevision", "ResultingControllerRevision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.SecurityEvidence), global::QuabeTra.ActorProtocol.V1.SecurityEvidence.Parser, new[]{ "Provenance", "Records", "CoverageWindowStartUnixMs", "CoverageWindowEndUnixMs", "CompleteForListedCircuits", "CircuitRefs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.OwnInvestigationViewObservation), global::QuabeTra.ActorProtocol.V1.OwnInvestigationViewObservation.Parser, new[]{ "RecipientActorId", "IncidentId", "MatchId", "ServerRevision", "Diagnostic", "Security", "ExpiresAtUnixMs" }, new[]{ "Evidence" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.InspectCoolingCommand), global::QuabeTra.ActorProtocol.V1.InspectCoolingCommand.Parser, new[]{ "IncidentId", "CorrelationId", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.InspectSecurityRecordsCommand), global::QuabeTra.ActorProtocol.V1.InspectSecurityRecordsCommand.Parser, new[]{ "IncidentId", "CorrelationId", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.DiagnosticEvidenceEvent), global::QuabeTra.ActorProtocol.V1.DiagnosticEvidenceEvent.Parser, new[]{ "CorrelationId", "Accepted", "ReasonCode", "Evidence", "MatchId", "ExpiresAtUnixMs", "RecipientActorId", "ServerRevision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.SecurityEvidenceEvent), global::QuabeTra.ActorProtocol.V1.SecurityEvidenceEvent.Parser, new[]{ "CorrelationId", "Accepted", "ReasonCode", "Evidence", "MatchId", "ExpiresAtUnixMs", "RecipientActorId", "ServerRevision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.RepairCoolingCommand), global::QuabeTra.ActorProtocol.V1.RepairCoolingCommand.Parser, new[]{ "IncidentId", "DiagnosticEvidenceId", "CorrelationId", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.CancelCoolingRepairCommand), global::QuabeTra.ActorProtocol.V1.CancelCoolingRepairCommand.Parser, new[]{ "IncidentId", "CorrelationId", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.CancelInvestigationCommand), global::QuabeTra.ActorProtocol.V1.CancelInvestigationCommand.Parser, new[]{ "IncidentId", "CorrelationId", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.MaintenanceOverrideCommand), global::QuabeTra.ActorProtocol.V1.MaintenanceOverrideCommand.Parser, new[]{ "CircuitRef", "CorrelationId", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.SubmitInvestigationReportCommand), global::QuabeTra.ActorProtocol.V1.SubmitInvestigationReportCommand.Parser, new[]{ "IncidentId", "ProposedOrigin", "SupportingEvidenceIds", "Explanation", "CorrelationId", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.RepairResultEvent), global::QuabeTra.ActorProtocol.V1.RepairResultEvent.Parser, new[]{ "CorrelationId", "Accepted", "ReasonCode", "IncidentId", "Completed", "CoolingStatus", "IncidentStatus", "ServerRevision", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.InvestigationResultEvent), global::QuabeTra.ActorProtocol.V1.InvestigationResultEvent.Parser, new[]{ "CorrelationId", "Accepted", "ReasonCode", "IncidentId", "ReportValidated", "IncidentStatus", "ServerRevision", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::QuabeTra.ActorProtocol.V1.IncidentActionResultEvent), global::QuabeTra.ActorProtocol.V1.IncidentActionResultEvent.Parser, new[]{ "CorrelationId", "Action", "Accepted", "ReasonCode", "IncidentId", "CoolingStatus", "IncidentStatus", "ServerRevision", "MatchId" }, null, null, null, null)
          }));
    }
    #endregion

  }
#region Messages
public sealed partial class OwnRoleObservation : pb::IMessage<OwnRoleObservation> {
  /// <summary>
  /// Returns the stored _parser. The static constructor reads this property when it registers
  /// OwnRoleObservation, so reflection-driven parsing of this message goes through the object this
  /// getter returns.
  /// </summary>
  public static pb::MessageParser<OwnRoleObservation> Parser { get { return _parser; } }
  /// <summary>
  /// The message-level descriptor that reflection, JSON formatting and other descriptor-driven
  /// tooling use to find this type's fields. Every message class below follows the same Parser and
  /// Descriptor pattern.
  /// </summary>
  public static pbr::MessageDescriptor Descriptor {
    // Index 0 works only because OwnRoleObservation is first in the static constructor's type list
    // and first among the descriptor's message types. The 26 classes use indexes 0 through 25 in
    // list order, so inserting or moving a message means renumbering every later getter.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[0]; }
  }
}
public sealed partial class DutyRoleEntry : pb::IMessage<DutyRoleEntry> {
  public static pb::MessageParser<DutyRoleEntry> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 1. DutyRoleEntry is registered with three properties, ActorId, DisplayName and Role,
    // which makes it the smallest type in the role group.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[1]; }
  }
}
public sealed partial class DutyRosterObservation : pb::IMessage<DutyRosterObservation> {
  public static pb::MessageParser<DutyRosterObservation> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 2. The registered properties are Entries, MatchId and ServerRevision, so one roster
    // message covers many actors under a single revision stamp.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[2]; }
  }
}
public sealed partial class SelectRoleCommand : pb::IMessage<SelectRoleCommand> {
  public static pb::MessageParser<SelectRoleCommand> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 3. SelectRoleCommand is the only command keyed by Role rather than by IncidentId or
    // CircuitRef. Its three properties are Role, CorrelationId and MatchId.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[3]; }
  }
}
public sealed partial class RoleResultEvent : pb::IMessage<RoleResultEvent> {
  public static pb::MessageParser<RoleResultEvent> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 4. Besides CorrelationId, Accepted and ReasonCode, RoleResultEvent registers a State
    // property, the second of its six names.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[4]; }
  }
}
public sealed partial class CoolingStateObservation : pb::IMessage<CoolingStateObservation> {
  public static pb::MessageParser<CoolingStateObservation> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 5. CoolingStateObservation registers twelve properties, more than any other message in
    // the list. Five of the twelve are named as Unix-millisecond timestamps, such as
    // DetectedAtUnixMs and RepairCompletesAtUnixMs, and the rest are status, severity, location,
    // revision and reason fields.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[5]; }
  }
}
public sealed partial class IncidentStartedEvent : pb::IMessage<IncidentStartedEvent> {
  public static pb::MessageParser<IncidentStartedEvent> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 6. IncidentStartedEvent registers only State, the same single property name as
    // IncidentChangedEvent at index 7. A receiver can tell a start from a change only by which
    // type arrives, not by its contents.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[6]; }
  }
}
public sealed partial class IncidentChangedEvent : pb::IMessage<IncidentChangedEvent> {
  public static pb::MessageParser<IncidentChangedEvent> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 7. Shares the State-only property list of index 6, so the two event types cannot be
    // swapped in the type list without swapping their indexes too.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[7]; }
  }
}
public sealed partial class EvidenceProvenance : pb::IMessage<EvidenceProvenance> {
  public static pb::MessageParser<EvidenceProvenance> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 8. EvidenceProvenance has ten properties, including RecipientActorId, RecipientRole
    // and Visibility. DiagnosticEvidence and SecurityEvidence each register a Provenance property
    // as their first name.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[8]; }
  }
}
public sealed partial class PressureSample : pb::IMessage<PressureSample> {
  public static pb::MessageParser<PressureSample> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 9. PressureSample registers just AtUnixMs and Pressure, a timestamped reading.
    // DiagnosticEvidence registers a Samples property alongside it in the list.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[9]; }
  }
}
public sealed partial class DiagnosticEvidence : pb::IMessage<DiagnosticEvidence> {
  public static pb::MessageParser<DiagnosticEvidence> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 10. DiagnosticEvidence has eight properties. Besides Provenance and Samples, it
    // brackets a failure window with start and end Unix-millisecond times and pairs
    // ControllerRevisionBefore with ControllerRevisionAfter.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[10]; }
  }
}
public sealed partial class MaintenanceRecord : pb::IMessage<MaintenanceRecord> {
  public static pb::MessageParser<MaintenanceRecord> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 11. MaintenanceRecord has ten properties. Its Action name sits beside ActorId and
    // InteractionConfirmed, and PriorControllerRevision and ResultingControllerRevision close the
    // list.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[11]; }
  }
}
public sealed partial class SecurityEvidence : pb::IMessage<SecurityEvidence> {
  public static pb::MessageParser<SecurityEvidence> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 12. SecurityEvidence registers Records and CircuitRefs together with a coverage window
    // and a CompleteForListedCircuits flag, six properties in all.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[12]; }
  }
}
public sealed partial class OwnInvestigationViewObservation : pb::IMessage<OwnInvestigationViewObservation> {
  public static pb::MessageParser<OwnInvestigationViewObservation> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 13. This is the only entry in the type list with a non-null oneof-name array, which
    // holds the single name "Evidence". Under protobuf oneof rules, setting one member of that
    // group clears any other, so at most one member holds a value at a time.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[13]; }
  }
}
public sealed partial class InspectCoolingCommand : pb::IMessage<InspectCoolingCommand> {
  public static pb::MessageParser<InspectCoolingCommand> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 14. InspectCoolingCommand registers IncidentId, CorrelationId and MatchId, the same
    // three names in the same order as the commands at indexes 15, 19 and 20.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[14]; }
  }
}
public sealed partial class InspectSecurityRecordsCommand : pb::IMessage<InspectSecurityRecordsCommand> {
  public static pb::MessageParser<InspectSecurityRecordsCommand> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 15. Same three-property shape as index 14, so the command's intent is carried by the
    // message type alone.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[15]; }
  }
}
public sealed partial class DiagnosticEvidenceEvent : pb::IMessage<DiagnosticEvidenceEvent> {
  public static pb::MessageParser<DiagnosticEvidenceEvent> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 16. DiagnosticEvidenceEvent registers eight properties: CorrelationId, Accepted,
    // ReasonCode, Evidence, MatchId, ExpiresAtUnixMs, RecipientActorId and ServerRevision.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[16]; }
  }
}
public sealed partial class SecurityEvidenceEvent : pb::IMessage<SecurityEvidenceEvent> {
  public static pb::MessageParser<SecurityEvidenceEvent> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 17. SecurityEvidenceEvent registers the same eight property names, in the same order,
    // as index 16. Only the message type tells the two responses apart.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[17]; }
  }
}
public sealed partial class RepairCoolingCommand : pb::IMessage<RepairCoolingCommand> {
  public static pb::MessageParser<RepairCoolingCommand> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 18. RepairCoolingCommand is the only four-property command. It adds
    // DiagnosticEvidenceId between IncidentId and CorrelationId.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[18]; }
  }
}
public sealed partial class CancelCoolingRepairCommand : pb::IMessage<CancelCoolingRepairCommand> {
  public static pb::MessageParser<CancelCoolingRepairCommand> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 19. Same IncidentId, CorrelationId and MatchId shape as the inspect commands.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[19]; }
  }
}
public sealed partial class CancelInvestigationCommand : pb::IMessage<CancelInvestigationCommand> {
  public static pb::MessageParser<CancelInvestigationCommand> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 20. Same three-property shape as index 19.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[20]; }
  }
}
public sealed partial class MaintenanceOverrideCommand : pb::IMessage<MaintenanceOverrideCommand> {
  public static pb::MessageParser<MaintenanceOverrideCommand> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 21. MaintenanceOverrideCommand is the only command keyed by CircuitRef instead of
    // IncidentId or Role.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[21]; }
  }
}
public sealed partial class SubmitInvestigationReportCommand : pb::IMessage<SubmitInvestigationReportCommand> {
  public static pb::MessageParser<SubmitInvestigationReportCommand> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 22. SubmitInvestigationReportCommand has six properties, the most of any command.
    // These include ProposedOrigin, SupportingEvidenceIds and a free-text Explanation.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[22]; }
  }
}
public sealed partial class RepairResultEvent : pb::IMessage<RepairResultEvent> {
  public static pb::MessageParser<RepairResultEvent> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 23. RepairResultEvent registers Completed separately from Accepted, and reports both
    // CoolingStatus and IncidentStatus. It has nine properties in all.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[23]; }
  }
}
public sealed partial class InvestigationResultEvent : pb::IMessage<InvestigationResultEvent> {
  public static pb::MessageParser<InvestigationResultEvent> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 24. InvestigationResultEvent carries ReportValidated, a name that also appears in
    // CoolingStateObservation's list. It has eight properties.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[24]; }
  }
}
public sealed partial class IncidentActionResultEvent : pb::IMessage<IncidentActionResultEvent> {
  public static pb::MessageParser<IncidentActionResultEvent> Parser { get { return _parser; } }
  public static pbr::MessageDescriptor Descriptor {
    // Index 25. This is the last index, so a new message appended to the type list would take
    // index 26. IncidentActionResultEvent adds an Action property as its second name, nine
    // properties in all.
    get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[25]; }
  }
}
#endregion
#region Enums
/// <summary>
/// The integer values are what goes on the wire, so renumbering a member changes how peers on the
/// other end read it. Under proto3 rules, a field left unset reads back as the zero member, here
/// UNSPECIFIED.
/// </summary>
public enum CrewRole {
  /// <summary>
  /// Zero means no role was set rather than a real choice. Code must not treat it as one of the
  /// three roles below.
  /// </summary>
  UNSPECIFIED = 0,
  CREW = 1,
  ENGINEER = 2,
  /// <summary>
  /// C# allows any integer to be cast to this enum, and proto3 parsing keeps unknown numbers as raw
  /// values, so a switch over roles needs a default branch for numbers above 3.
  /// </summary>
  SHERIFF = 3,
}

/// <summary>
/// Cooling states are numbered 1 through 4, with UNSPECIFIED at 0 for an unset field.
/// </summary>
public enum CoolingStatus {
  UNSPECIFIED = 0,
  OPERATIONAL = 1,
  FAILURE = 2,
  REPAIRING = 3,
  RESTORED = 4,
}

/// <summary>
/// NONE at 1 is a distinct, explicit value. A sender meaning "no incident" must send 1, because
/// proto3 does not write a default 0 to the wire, and 0 cannot be told apart from a field that was
/// never set.
/// </summary>
public enum IncidentStatus {
  UNSPECIFIED = 0,
  NONE = 1,
  /// <summary>
  /// ACTIVE is the only member below RESOLVED that is neither NONE nor the unset default. The four
  /// members from 3 to 6 all follow it in numeric order.
  /// </summary>
  ACTIVE = 2,
  RESOLVED = 3,
  EXPIRED = 4,
  CANCELLED = 5,
  FAILED = 6,
}

/// <summary>
/// Only two real severities exist, NORMAL at 1 and ELEVATED at 2. Any other non-zero number is a
/// value this enum does not name.
/// </summary>
public enum CoolingSeverity {
  UNSPECIFIED = 0,
  NORMAL = 1,
  ELEVATED = 2,
}

/// <summary>
/// INSUFFICIENT_EVIDENCE at 3 is an explicit answer a report can give. It differs from UNSPECIFIED,
/// which would mean the field was left unset.
/// </summary>
public enum ProposedOrigin {
  UNSPECIFIED = 0,
  MECHANICAL_FAILURE = 1,
  MANUAL_INTERFERENCE = 2,
  INSUFFICIENT_EVIDENCE = 3,
}

/// <summary>
/// Values 1 through 4 name the audit actions. As with every enum here, 0 is what an unset field
/// reads as.
/// </summary>
public enum AuditAction {
  UNSPECIFIED = 0,
  ACCESS = 1,
  INSPECT = 2,
  FLOW_ADJUSTMENT = 3,
  CONTROLLER_CHECK = 4,
}

/// <summary>
/// EvidenceVisibility has one non-zero member, so any value other than 0 or 1 is one this enum does
/// not name.
/// </summary>
public enum EvidenceVisibility {
  UNSPECIFIED = 0,
  VISIBILITY_ROLE_PRIVATE = 1,
}

/// <summary>
/// The three non-zero members share names with MaintenanceOverrideCommand,
/// CancelCoolingRepairCommand and CancelInvestigationCommand. IncidentActionResultEvent registers
/// an Action property.
/// </summary>
public enum IncidentAction {
  UNSPECIFIED = 0,
  MAINTENANCE_OVERRIDE = 1,
  CANCEL_REPAIR = 2,
  CANCEL_INVESTIGATION = 3,
}

#endregion
}
#endregion
