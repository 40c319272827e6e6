using System;
using System.Security.Cryptography;
using Actor.Sdk;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace QuabeTra.ActorProtocol.V1
{
    /// <summary>The QuabeTra extension (the agents-arena schemas in proto/extensions) as the ACTOR runtime sees it.</summary>
    public static class QuabeTraExtensionPackage
    {
        /// <summary>
        /// Five schema files in this order; the order is part of the hashed bytes, so moving one
        /// changes the package hash.
        /// </summary>
        public static ExtensionPackage Create(bool required) => Actor.Protocol.Standard.V1.ActorStandardExtensionPackage.Package("quabetra", required,
            SocialReflection.Descriptor, IncidentsReflection.Descriptor, BroadcastReflection.Descriptor, CalibrationReflection.Descriptor, StationReflection.Descriptor);
    }
}

namespace Actor.Protocol.Standard.Communication.V1
{
    /// <summary>The ACTOR standard communication extension.</summary>
    public static class ActorCommunicationExtensionPackage
    {
        public static ExtensionPackage Create(bool required) => Standard.V1.ActorStandardExtensionPackage.Package("actor.standard.communication", required, CommunicationReflection.Descriptor);
    }
}

namespace Actor.Protocol.Standard.V1
{
    /// <summary>The ACTOR standard 2D motion extension; and how each package is made: its schemas as a descriptor set, with their SHA-256.</summary>
    public static class ActorStandardExtensionPackage
    {
        public static ExtensionPackage Create(bool required) => Package("actor.standard", required, StandardReflection.Descriptor);

        /// <summary>
        /// Serializes the given schemas into one descriptor set in argument order and hashes
        /// exactly those bytes, so adding, removing or reordering a file changes the lowercase hex
        /// SHA-256. Every package gets version 1.0.0 and the same fixed 1.
        /// </summary>
        internal static ExtensionPackage Package(string id, bool required, params FileDescriptor[] files)
        {
            var set = new FileDescriptorSet();
            foreach (var file in files) set.File.Add(file.ToProto());
            byte[] bytes = set.ToByteArray();
            return new ExtensionPackage(id, "1.0.0", Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), bytes, 1, required);
        }
    }
}
