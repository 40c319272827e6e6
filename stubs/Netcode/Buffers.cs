// Stand-in for Unity Netcode's FastBufferWriter, FastBufferReader, BufferSerializer, IReaderWriter and INetworkSerializable
// (written from the scripts' calls and the package's public docs): a growable byte buffer up to a maximum, bounds-checked reads.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        /// <summary>
        /// Only unmanaged values go through this stub's IReaderWriter, whereas Unity's interface
        /// also has SerializeValue overloads for strings, arrays and INetworkSerializable values.
        /// </summary>
        void SerializeValue<T>(ref T value) where T : unmanaged;
    }

    public struct BufferSerializerWriter : IReaderWriter
    {
        readonly FastBufferWriter writer;
        internal BufferSerializerWriter(FastBufferWriter writer) => this.writer = writer;
        public bool IsReader => false;
        public bool IsWriter => true;
        public void SerializeValue<T>(ref T value) where T : unmanaged => writer.WriteValueSafe(value);
    }

    public struct BufferSerializerReader : IReaderWriter
    {
        readonly FastBufferReader reader;
        internal BufferSerializerReader(FastBufferReader reader) => this.reader = reader;
        public bool IsReader => true;
        public bool IsWriter => false;
        public void SerializeValue<T>(ref T value) where T : unmanaged => reader.ReadValueSafe(out value);
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        TReaderWriter implementation;
        internal BufferSerializer(TReaderWriter implementation) => this.implementation = implementation;
        public bool IsReader => implementation.IsReader;
        public bool IsWriter => implementation.IsWriter;
        public void SerializeValue<T>(ref T value) where T : unmanaged => implementation.SerializeValue(ref value);
    }

    public struct FastBufferWriter : IDisposable
    {
        sealed class Store { public byte[] Data; public int Length, Position, MaxCapacity; }
        readonly Store store;

        /// <summary>
        /// The allocator is ignored here and the bytes live in a managed array that grows up to
        /// MaxCapacity, whereas Unity's writer allocates native memory with the given allocator.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            store = new Store { Data = new byte[Math.Max(size, 0)], MaxCapacity = Math.Max(size, maxSize) };
        }

        public int Length => Math.Max(store.Length, store.Position);
        public int Position => store.Position;
        public int Capacity => store.Data.Length;
        public int MaxCapacity => store.MaxCapacity;

        Span<byte> Reserve(int bytes)
        {
            if (store.Position + bytes > store.MaxCapacity) throw new OverflowException("Writing past the end of the buffer");
            if (store.Position + bytes > store.Data.Length) Array.Resize(ref store.Data, Math.Min(store.MaxCapacity, Math.Max(store.Position + bytes, store.Data.Length * 2)));
            Span<byte> span = store.Data.AsSpan(store.Position, bytes);
            store.Position += bytes;
            store.Length = Math.Max(store.Length, store.Position);
            return span;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged => MemoryMarshal.Write(Reserve(SizeOf<T>.Bytes), in value);
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int count = size < 0 ? value.Length - offset : size;
            value.AsSpan(offset, count).CopyTo(Reserve(count));
        }
        public byte[] ToArray() => store.Data.AsSpan(0, Length).ToArray();
        /// <summary>
        /// Dispose does nothing in this stub, whereas Unity's writer frees its native buffer here
        /// and must be disposed.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class Store { public byte[] Data; public int Start, Length, Position; }
        readonly Store store;

        internal FastBufferReader(byte[] data, int offset, int length) => store = new Store { Data = data, Start = offset, Length = length };

        public int Length => store.Length;
        public int Position => store.Position;
        public bool TryBeginRead(int bytes) => bytes >= 0 && store.Position + bytes <= store.Length;

        ReadOnlySpan<byte> Take(int bytes)
        {
            if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(store.Data, store.Start + store.Position, bytes);
            store.Position += bytes;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(SizeOf<T>.Bytes));
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => Take(size).CopyTo(value.AsSpan(offset, size));
        /// <summary>
        /// Dispose does nothing here, since the reader only wraps a managed array.
        /// </summary>
        public void Dispose() { }
    }

    static class SizeOf<T> where T : unmanaged
    {
        internal static readonly int Bytes = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
    }

    // How values cross the wire: RPC arguments and NetworkVariable values.
    static class Codec
    {
        static readonly ConcurrentDictionary<Type, (MethodInfo write, MethodInfo read)> raw = new();
        static readonly MethodInfo writeRaw = typeof(Codec).GetMethod(nameof(WriteRaw), BindingFlags.Static | BindingFlags.NonPublic);
        static readonly MethodInfo readRaw = typeof(Codec).GetMethod(nameof(ReadRaw), BindingFlags.Static | BindingFlags.NonPublic);

        static void WriteRaw<T>(FastBufferWriter writer, object value) where T : unmanaged => writer.WriteValueSafe((T)value);
        static object ReadRaw<T>(FastBufferReader reader) where T : unmanaged { reader.ReadValueSafe(out T value); return value; }

        internal static void WriteBytes(FastBufferWriter writer, byte[] bytes)
        {
            writer.WriteValueSafe(bytes?.Length ?? -1);
            if (bytes != null) writer.WriteBytesSafe(bytes);
        }

        internal static byte[] ReadBytes(FastBufferReader reader)
        {
            reader.ReadValueSafe(out int length);
            if (length < 0) return null;
            var bytes = new byte[length];
            reader.ReadBytesSafe(ref bytes, length);
            return bytes;
        }

        internal static void WriteString(FastBufferWriter writer, string text) => WriteBytes(writer, text == null ? null : Encoding.UTF8.GetBytes(text));
        internal static string ReadString(FastBufferReader reader) => ReadBytes(reader) is byte[] bytes ? Encoding.UTF8.GetString(bytes) : null;

        internal static void Write(FastBufferWriter writer, Type type, object value)
        {
            if (type == typeof(string)) WriteString(writer, (string)value);
            else if (type == typeof(byte[])) WriteBytes(writer, (byte[])value);
            else if (typeof(INetworkSerializable).IsAssignableFrom(type)) ((INetworkSerializable)value).NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(writer)));
            else Raw(type).write.Invoke(null, new[] { writer, value });
        }

        internal static object Read(FastBufferReader reader, Type type)
        {
            if (type == typeof(string)) return ReadString(reader);
            if (type == typeof(byte[])) return ReadBytes(reader);
            if (typeof(INetworkSerializable).IsAssignableFrom(type))
            {
                object value = Activator.CreateInstance(type);
                ((INetworkSerializable)value).NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(reader)));
                return value;
            }
            return Raw(type).read.Invoke(null, new object[] { reader });
        }

        static (MethodInfo write, MethodInfo read) Raw(Type type) => raw.GetOrAdd(type, t =>
        {
            try { return (writeRaw.MakeGenericMethod(t), readRaw.MakeGenericMethod(t)); }
            catch (ArgumentException) { throw new NotSupportedException($"Netcode can't serialize values of type {t}"); }
        });
    }
}
