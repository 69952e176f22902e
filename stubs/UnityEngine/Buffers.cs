// Stand-in for Unity (UnityEngine, Unity.Collections): GPU buffers that keep what is written to them, and NativeArray.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    // The stand-in's common part of GraphicsBuffer and ComputeBuffer: the buffer's bytes
    public abstract class GPUBuffer
    {
        readonly byte[] bytes;
        object locked;
        int lockedStart;
        bool valid = true;

        public int count { get; }
        public int stride { get; }

        protected GPUBuffer(int count, int stride)
        {
            this.count = count;
            this.stride = stride;
            bytes = new byte[count * stride];
        }

        public void SetData<T>(T[] data) where T : unmanaged
        {
            var source = MemoryMarshal.AsBytes(data.AsSpan());
            source.Slice(0, Math.Min(source.Length, bytes.Length)).CopyTo(bytes);
        }

        public void GetData<T>(T[] data) where T : unmanaged
        {
            var target = MemoryMarshal.AsBytes(data.AsSpan());
            bytes.AsSpan(0, Math.Min(target.Length, bytes.Length)).CopyTo(target);
        }

        // What is written into the array reaches the buffer when it is unlocked
        public NativeArray<T> LockBufferForWrite<T>(int bufferStartIndex, int count) where T : unmanaged
        {
            lockedStart = bufferStartIndex;
            var array = new NativeArray<T>(new T[count]);
            locked = array;
            return array;
        }

        public void UnlockBufferAfterWrite<T>(int countWritten) where T : unmanaged
        {
            var written = MemoryMarshal.AsBytes(((NativeArray<T>)locked).items.AsSpan(0, countWritten));
            written.CopyTo(bytes.AsSpan(lockedStart * Marshal.SizeOf<T>()));
            locked = null;
        }

        public bool IsValid() => valid;

        public void Release()
        {
            valid = false;
        }

        public void Dispose()
        {
            valid = false;
        }

        public override string ToString() => GetType().Name + "(" + count + "x" + stride + ")";
    }

    public class GraphicsBuffer : GPUBuffer
    {
        public enum Target
        {
            Structured,
            IndirectArguments
        }

        [Flags]
        public enum UsageFlags
        {
            None = 0,
            LockBufferForWrite = 1
        }

        public struct IndirectDrawIndexedArgs
        {
            public const int size = 20;

            public uint indexCountPerInstance;
            public uint instanceCount;
            public uint startIndex;
            public uint baseVertexIndex;
            public uint startInstance;
        }

        public GraphicsBuffer(Target target, int count, int stride) : base(count, stride)
        {
        }

        /// <summary>
        /// Target and usage flags are ignored here, so LockBufferForWrite works on any buffer,
        /// whereas Unity allows it only on a buffer created with UsageFlags.LockBufferForWrite.
        /// </summary>
        public GraphicsBuffer(Target target, UsageFlags usageFlags, int count, int stride) : base(count, stride)
        {
        }
    }

    public enum ComputeBufferType
    {
        Structured
    }

    public class ComputeBuffer : GPUBuffer
    {
        public ComputeBuffer(int count, int stride, ComputeBufferType type) : base(count, stride)
        {
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        internal readonly T[] items;

        internal NativeArray(T[] items)
        {
            this.items = items;
        }

        public int Length => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }
    }
}
