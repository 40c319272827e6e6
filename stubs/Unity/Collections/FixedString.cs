// Stand-in for Unity's Unity.Collections (Allocator, FixedString64Bytes/128Bytes/512Bytes; written from the scripts' calls and the Collections package's public docs): UTF-8 text in a fixed-size value, ArgumentException when it doesn't fit.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Collections
{
    /// <summary>
    /// Only the first five members of Unity's Allocator appear here, with the same implicit values;
    /// Unity's enum also has AudioKernel and further allocator slots.
    /// </summary>
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    [StructLayout(LayoutKind.Sequential, Size = 64)]
    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        [InlineArray(62)] struct Bytes { byte first; }
        ushort length;
        Bytes bytes;
        public const int UTF8MaxLengthInBytes = 61;
        public FixedString64Bytes(string source) { this = default; length = FixedUtf8.Write(source, bytes, UTF8MaxLengthInBytes, nameof(FixedString64Bytes)); }
        public static implicit operator FixedString64Bytes(string source) => new(source);
        public readonly int Length => length;
        public readonly bool Equals(FixedString64Bytes other) => FixedUtf8.Same(bytes, length, other.bytes, other.length);
        public override readonly bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        /// <summary>
        /// System.HashCode is seeded at random for each process, so these hash values change from
        /// run to run and never match the ones Unity's FixedString gives for the same text.
        /// </summary>
        public override readonly int GetHashCode() => FixedUtf8.Hash(bytes, length);
        public override readonly string ToString() => FixedUtf8.Read(bytes, length);
    }

    [StructLayout(LayoutKind.Sequential, Size = 128)]
    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        [InlineArray(126)] struct Bytes { byte first; }
        ushort length;
        Bytes bytes;
        public const int UTF8MaxLengthInBytes = 125;
        public FixedString128Bytes(string source) { this = default; length = FixedUtf8.Write(source, bytes, UTF8MaxLengthInBytes, nameof(FixedString128Bytes)); }
        public static implicit operator FixedString128Bytes(string source) => new(source);
        public readonly int Length => length;
        public readonly bool Equals(FixedString128Bytes other) => FixedUtf8.Same(bytes, length, other.bytes, other.length);
        public override readonly bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other);
        public override readonly int GetHashCode() => FixedUtf8.Hash(bytes, length);
        public override readonly string ToString() => FixedUtf8.Read(bytes, length);
    }

    [StructLayout(LayoutKind.Sequential, Size = 512)]
    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>
    {
        [InlineArray(510)] struct Bytes { byte first; }
        ushort length;
        Bytes bytes;
        public const int UTF8MaxLengthInBytes = 509;
        public FixedString512Bytes(string source) { this = default; length = FixedUtf8.Write(source, bytes, UTF8MaxLengthInBytes, nameof(FixedString512Bytes)); }
        public static implicit operator FixedString512Bytes(string source) => new(source);
        public readonly int Length => length;
        public readonly bool Equals(FixedString512Bytes other) => FixedUtf8.Same(bytes, length, other.bytes, other.length);
        public override readonly bool Equals(object obj) => obj is FixedString512Bytes other && Equals(other);
        public override readonly int GetHashCode() => FixedUtf8.Hash(bytes, length);
        public override readonly string ToString() => FixedUtf8.Read(bytes, length);
    }

    static class FixedUtf8
    {
        internal static ushort Write(string source, Span<byte> target, int capacity, string type)
        {
            int count = Encoding.UTF8.GetByteCount(source);
            if (count > capacity) throw new ArgumentException($"String of {count} UTF-8 bytes does not fit in {type} ({capacity} bytes): '{source}'", nameof(source));
            return (ushort)Encoding.UTF8.GetBytes(source, target);
        }

        internal static string Read(ReadOnlySpan<byte> bytes, int length) => Encoding.UTF8.GetString(bytes[..length]);
        internal static bool Same(ReadOnlySpan<byte> a, int alength, ReadOnlySpan<byte> b, int blength) => a[..alength].SequenceEqual(b[..blength]);

        internal static int Hash(ReadOnlySpan<byte> bytes, int length)
        {
            var hash = new HashCode();
            hash.AddBytes(bytes[..length]);
            return hash.ToHashCode();
        }
    }
}
