// Stand-in for Unity.Mathematics (Unity Mathematics package): real float3/float4/float4x4 vectors and the `math` functions the project calls.
using System;
using System.Globalization;

#pragma warning disable CS8981 // `math` is the package's own lower-case type name.

namespace Unity.Mathematics
{
    [Serializable]
    public struct float3 : IEquatable<float3>, IFormattable
    {
        public float x;
        public float y;
        public float z;

        public static readonly float3 zero;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => new float3(a * b.x, a * b.y, a * b.z);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);

        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

        public bool Equals(float3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is float3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "float3({0}f, {1}f, {2}f)", x, y, z);

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return "float3(" + x.ToString(format, formatProvider) + "f, " + y.ToString(format, formatProvider) + "f, " + z.ToString(format, formatProvider) + "f)";
        }
    }

    [Serializable]
    public struct float4 : IEquatable<float4>, IFormattable
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float4(float3 xyz, float w)
        {
            x = xyz.x;
            y = xyz.y;
            z = xyz.z;
            this.w = w;
        }

        public float3 xyz
        {
            get => new float3(x, y, z);
            set
            {
                x = value.x;
                y = value.y;
                z = value.z;
            }
        }

        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
        public static float4 operator *(float a, float4 b) => new float4(a * b.x, a * b.y, a * b.z, a * b.w);

        public bool Equals(float4 rhs) => x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
        public override bool Equals(object o) => o is float4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "float4({0}f, {1}f, {2}f, {3}f)", x, y, z, w);

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return "float4(" + x.ToString(format, formatProvider) + "f, " + y.ToString(format, formatProvider) + "f, " + z.ToString(format, formatProvider) + "f, " + w.ToString(format, formatProvider) + "f)";
        }
    }

    // Four column vectors, as in the package.
    [Serializable]
    public struct float4x4 : IEquatable<float4x4>
    {
        public float4 c0;
        public float4 c1;
        public float4 c2;
        public float4 c3;

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
        }

        public bool Equals(float4x4 rhs) => c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2) && c3.Equals(rhs.c3);
        public override bool Equals(object o) => o is float4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
    }

    public static class math
    {
        public static int min(int x, int y) => x < y ? x : y;
        public static float min(float x, float y) => float.IsNaN(y) || x < y ? x : y;
        public static int max(int x, int y) => x > y ? x : y;
        public static float max(float x, float y) => float.IsNaN(y) || x > y ? x : y;

        public static float floor(float x) => (float)Math.Floor(x);

        public static float saturate(float x) => clamp(x, 0f, 1f);

        internal static float clamp(float x, float a, float b) => max(a, min(b, x));

        // Unclamped, as in the package: x + s * (y - x).
        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float4 lerp(float4 x, float4 y, float s) => x + s * (y - x);

        internal static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        internal static float length(float3 x) => (float)Math.Sqrt(dot(x, x));
        public static float distance(float3 x, float3 y) => length(y - x);

        public static float4 mul(float4x4 a, float4 b)
        {
            return a.c0 * b.x + a.c1 * b.y + a.c2 * b.z + a.c3 * b.w;
        }
    }
}
