// Stand-in of Netcode for GameObjects (not Unity's package): FastBufferWriter and FastBufferReader, real
// little-endian bytes. Like Netcode's, both are structs over a shared handle, so copies of one writer or
// reader write and read the same bytes. Strings are a uint length then UTF-16 chars (or one byte per char).
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        private sealed class WriterHandle
        {
            public byte[] Buffer;
            public int Position;
            public int MaxCapacity;
        }

        private WriterHandle handle;

        /// <summary>
        /// The allocator is ignored in this stub and the bytes sit in a managed array, unlike
        /// Netcode, which allocates native memory with it that must be disposed.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            handle = new WriterHandle { Buffer = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
        }

        public int Position => H.Position;
        public int Length => H.Position;

        private WriterHandle H => handle ?? throw new ObjectDisposedException(nameof(FastBufferWriter));

        /// <summary>
        /// In this stub only this copy loses its handle, so other copies keep writing the same
        /// bytes and nothing is freed, unlike Netcode, whose Dispose frees the native buffer that
        /// every copy shares.
        /// </summary>
        public void Dispose() { handle = null; }

        private bool Fits(int bytes)
        {
            WriterHandle h = H;
            int needed = h.Position + bytes;
            if (needed <= h.Buffer.Length) return true;
            if (needed > h.MaxCapacity) return false;
            int grown = Math.Max(needed, Math.Min(h.MaxCapacity, Math.Max(h.Buffer.Length * 2, 16)));
            Array.Resize(ref h.Buffer, grown);
            return true;
        }

        private Span<byte> Take(int bytes)
        {
            if (!Fits(bytes))
                throw new OverflowException("Writing past the end of the buffer");
            WriterHandle h = H;
            Span<byte> span = h.Buffer.AsSpan(h.Position, bytes);
            h.Position += bytes;
            return span;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref copy, 1)).CopyTo(Take(Unsafe.SizeOf<T>()));
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= "";
            WriteValueSafe((uint)s.Length);
            Span<byte> span = Take(oneByteChars ? s.Length : s.Length * 2);
            if (oneByteChars)
            {
                for (int i = 0; i < s.Length; i++) span[i] = (byte)s[i];
            }
            else
            {
                MemoryMarshal.AsBytes(s.AsSpan()).CopyTo(span);
            }
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            value.AsSpan(offset, size).CopyTo(Take(size));
        }

        public byte[] ToArray()
        {
            WriterHandle h = H;
            byte[] copy = new byte[Length];
            Array.Copy(h.Buffer, copy, copy.Length);
            return copy;
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class ReaderHandle
        {
            public byte[] Buffer;
            public int Position;
        }

        private ReaderHandle handle;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(new ArraySegment<byte>(buffer), copyAllocator, length, offset)
        {
        }

        /// <summary>
        /// In this stub the bytes are always copied into a managed array and copyAllocator is
        /// ignored, unlike Netcode, which copies them into native memory with that allocator.
        /// </summary>
        public FastBufferReader(ArraySegment<byte> buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (length < 0) length = buffer.Count - offset;
            handle = new ReaderHandle { Buffer = buffer.AsSpan(offset, length).ToArray() };
        }

        public int Position => H.Position;
        public int Length => H.Buffer.Length;

        private ReaderHandle H => handle ?? throw new ObjectDisposedException(nameof(FastBufferReader));

        public void Dispose() { handle = null; }

        private bool Fits(int bytes) { return bytes >= 0 && H.Position + bytes <= H.Buffer.Length; }

        private ReadOnlySpan<byte> Take(int bytes)
        {
            if (!Fits(bytes))
                throw new OverflowException("Reading past the end of the buffer");
            ReaderHandle h = H;
            ReadOnlySpan<byte> span = h.Buffer.AsSpan(h.Position, bytes);
            h.Position += bytes;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            if (length > (uint)(Length - Position) / (oneByteChars ? 1u : 2u))
                throw new OverflowException("Reading past the end of the buffer");
            ReadOnlySpan<byte> span = Take((int)length * (oneByteChars ? 1 : 2));
            if (oneByteChars)
            {
                char[] chars = new char[length];
                for (int i = 0; i < chars.Length; i++) chars[i] = (char)span[i];
                s = new string(chars);
            }
            else
            {
                s = new string(MemoryMarshal.Cast<byte, char>(span));
            }
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Take(size).CopyTo(value.AsSpan(offset, size));
        }
    }
}
