// Stand-in for Unity.Collections (Unity Collections package): NativeArray<T> over a managed array (copies share it), allocators and job-safety attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        ClearMemory = 1
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute
    {
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        private T[] m_Array;
        private Allocator m_Allocator;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }
            if (allocator <= Allocator.None)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            }
            m_Array = new T[length];
            m_Allocator = allocator;
        }

        internal NativeArray(T[] array, Allocator allocator)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            m_Array = (T[])array.Clone();
            m_Allocator = allocator;
        }

        // Stand-in helper for other engine parts: a view over an existing managed array (writes go through).
        internal static NativeArray<T> Wrap(T[] array, Allocator allocator = Allocator.None)
        {
            NativeArray<T> result = default;
            result.m_Array = array ?? throw new ArgumentNullException(nameof(array));
            result.m_Allocator = allocator;
            return result;
        }

        public bool IsCreated => m_Array != null;

        public int Length => m_Array == null ? 0 : m_Array.Length;

        public T this[int index]
        {
            get
            {
                CheckCreated();
                return m_Array[index];
            }
            set
            {
                CheckCreated();
                m_Array[index] = value;
            }
        }

        public void Dispose()
        {
            if (m_Array == null)
            {
                throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
            }
            m_Array = null;
            m_Allocator = Allocator.Invalid;
        }

        private void CheckCreated()
        {
            if (m_Array == null)
            {
                throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            CheckCreated();
            return ((IEnumerable<T>)m_Array).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public bool Equals(NativeArray<T> other)
        {
            return ReferenceEquals(m_Array, other.m_Array);
        }

        public override bool Equals(object obj)
        {
            return obj is NativeArray<T> other && Equals(other);
        }

        public override int GetHashCode()
        {
            return m_Array == null ? 0 : m_Array.GetHashCode();
        }
    }
}
