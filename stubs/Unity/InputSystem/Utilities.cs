// Stand-in for UnityEngine.InputSystem.Utilities (Input System package): FourCC format tags and ReadOnlyArray<T>.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct FourCC : IEquatable<FourCC>
    {
        int m_Code;

        internal FourCC(int i)
        {
            m_Code = i;
        }

        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ')
        {
            m_Code = (a << 24) | (b << 16) | (c << 8) | d;
        }

        internal FourCC(string str)
        {
            if (str == null)
            {
                throw new ArgumentNullException(nameof(str));
            }
            if (str.Length < 1 || str.Length > 4)
            {
                throw new ArgumentException("FourCC string must be one to four characters long", nameof(str));
            }
            char a = str[0];
            char b = str.Length > 1 ? str[1] : ' ';
            char c = str.Length > 2 ? str[2] : ' ';
            char d = str.Length > 3 ? str[3] : ' ';
            m_Code = (a << 24) | (b << 16) | (c << 8) | d;
        }

        public static implicit operator FourCC(int i) => new FourCC(i);

        public override string ToString()
        {
            return new string(new[]
            {
                (char)((m_Code >> 24) & 0xff),
                (char)((m_Code >> 16) & 0xff),
                (char)((m_Code >> 8) & 0xff),
                (char)(m_Code & 0xff)
            });
        }

        public bool Equals(FourCC other) => m_Code == other.m_Code;

        public override bool Equals(object obj) => obj is FourCC other && Equals(other);

        public override int GetHashCode() => m_Code;

        public static bool operator ==(FourCC left, FourCC right) => left.m_Code == right.m_Code;

        public static bool operator !=(FourCC left, FourCC right) => left.m_Code != right.m_Code;
    }

    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        internal TValue[] m_Array;
        internal int m_StartIndex;
        internal int m_Length;

        internal ReadOnlyArray(TValue[] array)
        {
            m_Array = array;
            m_StartIndex = 0;
            m_Length = array != null ? array.Length : 0;
        }

        public int Count => m_Length;

        public TValue this[int index]
        {
            get
            {
                if (index < 0 || index >= m_Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                return m_Array[m_StartIndex + index];
            }
        }

        public Enumerator GetEnumerator() => new Enumerator(m_Array, m_StartIndex, m_Length);

        IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => "ReadOnlyArray<" + typeof(TValue).Name + ">[" + m_Length + "]";

        public struct Enumerator : IEnumerator<TValue>
        {
            readonly TValue[] m_Array;
            readonly int m_Start;
            readonly int m_End;
            int m_Index;

            internal Enumerator(TValue[] array, int start, int length)
            {
                m_Array = array;
                m_Start = start;
                m_End = start + length;
                m_Index = start - 1;
            }

            public bool MoveNext()
            {
                if (m_Index < m_End)
                {
                    m_Index++;
                }
                return m_Index < m_End;
            }

            public void Reset()
            {
                m_Index = m_Start - 1;
            }

            public TValue Current
            {
                get
                {
                    if (m_Index < m_Start || m_Index >= m_End)
                    {
                        throw new InvalidOperationException("Enumerator is not positioned on an element");
                    }
                    return m_Array[m_Index];
                }
            }

            object IEnumerator.Current => Current;

            public void Dispose()
            {
            }
        }
    }
}
