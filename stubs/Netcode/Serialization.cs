// Stand-in for Unity Netcode's serialization (INetworkSerializable, BufferSerializer), written for
// this project: values are written to and read back from a byte buffer in call order.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Netcode
{
    public interface IReaderWriter
    {
        void Bytes(Span<byte> value);
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public sealed class BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        readonly TReaderWriter m_Impl;
        public BufferSerializer(TReaderWriter impl) { m_Impl = impl; }

        public void SerializeValue<T>(ref T value) where T : unmanaged
            => m_Impl.Bytes(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
    }

    /// <summary>Byte buffer that a serializer writes into, then reads back from the start.</summary>
    public sealed class BufferWriterReader : IReaderWriter
    {
        readonly List<byte> m_Bytes;
        int m_Read;
        bool m_Reading;

        public BufferWriterReader(List<byte> bytes, bool reading) { m_Bytes = bytes; m_Read = 0; m_Reading = reading; }

        public void Bytes(Span<byte> value)
        {
            if (!m_Reading) { m_Bytes.AddRange(value.ToArray()); return; }
            for (int i = 0; i < value.Length; i++) value[i] = m_Bytes[m_Read++];
        }

        /// <summary>Round trip through the wire format, as a value crossing the network does.</summary>
        public static T Copy<T>(T value) where T : INetworkSerializable, new()
        {
            var bytes = new List<byte>();
            value.NetworkSerialize(new BufferSerializer<BufferWriterReader>(new BufferWriterReader(bytes, false)));
            var copy = new T();
            copy.NetworkSerialize(new BufferSerializer<BufferWriterReader>(new BufferWriterReader(bytes, true)));
            return copy;
        }
    }
}
