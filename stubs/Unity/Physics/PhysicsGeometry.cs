// Stand-in for the collision geometry inside Unity's physics engine: exact distances, sweeps and penetration for spheres, capsules and boxes (in doubles).
using System;

namespace UnityEngine
{
    /// <summary>A 3D vector in doubles, used only by the physics geometry.</summary>
    internal struct PhysicsVec
    {
        public double X;
        public double Y;
        public double Z;

        public PhysicsVec(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static PhysicsVec Zero => new PhysicsVec(0.0, 0.0, 0.0);

        public static PhysicsVec From(Vector3 v) => new PhysicsVec(v.x, v.y, v.z);

        public Vector3 ToVector3() => new Vector3((float)X, (float)Y, (float)Z);

        public double this[int i] => i == 0 ? X : (i == 1 ? Y : Z);

        public double SqrLength => X * X + Y * Y + Z * Z;

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static PhysicsVec operator +(PhysicsVec a, PhysicsVec b) => new PhysicsVec(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static PhysicsVec operator -(PhysicsVec a, PhysicsVec b) => new PhysicsVec(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static PhysicsVec operator -(PhysicsVec a) => new PhysicsVec(-a.X, -a.Y, -a.Z);

        public static PhysicsVec operator *(PhysicsVec a, double d) => new PhysicsVec(a.X * d, a.Y * d, a.Z * d);

        public static PhysicsVec operator *(double d, PhysicsVec a) => new PhysicsVec(a.X * d, a.Y * d, a.Z * d);

        public static PhysicsVec operator /(PhysicsVec a, double d) => new PhysicsVec(a.X / d, a.Y / d, a.Z / d);

        public static double Dot(PhysicsVec a, PhysicsVec b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static PhysicsVec Cross(PhysicsVec a, PhysicsVec b) =>
            new PhysicsVec(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static PhysicsVec Min(PhysicsVec a, PhysicsVec b) => new PhysicsVec(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));

        public static PhysicsVec Max(PhysicsVec a, PhysicsVec b) => new PhysicsVec(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

        public PhysicsVec Normalized()
        {
            double len = Length;
            return len > 1e-300 ? this / len : Zero;
        }

        /// <summary>Any unit vector perpendicular to this one.</summary>
        public PhysicsVec AnyPerpendicular()
        {
            PhysicsVec other = Math.Abs(X) < 0.9 ? new PhysicsVec(1.0, 0.0, 0.0) : new PhysicsVec(0.0, 1.0, 0.0);
            return Cross(this, other).Normalized();
        }
    }

    /// <summary>
    /// A collider's shape in world space: either a rounded segment (sphere: A == B; capsule: A to B;
    /// a ray or point: radius 0) or an oriented box.
    /// </summary>
    internal struct PhysicsShape
    {
        public bool IsBox;
        public PhysicsVec A;
        public PhysicsVec B;
        public double Radius;
        public PhysicsVec Center;
        public PhysicsVec AxisX;
        public PhysicsVec AxisY;
        public PhysicsVec AxisZ;
        public PhysicsVec Half;
        public PhysicsVec Min;
        public PhysicsVec Max;

        public static PhysicsShape Rounded(PhysicsVec a, PhysicsVec b, double radius)
        {
            var s = new PhysicsShape { IsBox = false, A = a, B = b, Radius = Math.Max(0.0, radius) };
            s.Center = (a + b) * 0.5;
            PhysicsVec r = new PhysicsVec(s.Radius, s.Radius, s.Radius);
            s.Min = PhysicsVec.Min(a, b) - r;
            s.Max = PhysicsVec.Max(a, b) + r;
            return s;
        }

        public static PhysicsShape Box(PhysicsVec center, PhysicsVec axisX, PhysicsVec axisY, PhysicsVec axisZ, PhysicsVec half)
        {
            var s = new PhysicsShape
            {
                IsBox = true,
                Center = center,
                AxisX = axisX,
                AxisY = axisY,
                AxisZ = axisZ,
                Half = new PhysicsVec(Math.Abs(half.X), Math.Abs(half.Y), Math.Abs(half.Z)),
            };
            PhysicsVec e = new PhysicsVec(
                Math.Abs(axisX.X) * s.Half.X + Math.Abs(axisY.X) * s.Half.Y + Math.Abs(axisZ.X) * s.Half.Z,
                Math.Abs(axisX.Y) * s.Half.X + Math.Abs(axisY.Y) * s.Half.Y + Math.Abs(axisZ.Y) * s.Half.Z,
                Math.Abs(axisX.Z) * s.Half.X + Math.Abs(axisY.Z) * s.Half.Y + Math.Abs(axisZ.Z) * s.Half.Z);
            s.Min = center - e;
            s.Max = center + e;
            return s;
        }

        public PhysicsVec Axis(int i) => i == 0 ? AxisX : (i == 1 ? AxisY : AxisZ);

        /// <summary>A world point in the box's own frame (origin at its centre, unscaled).</summary>
        public PhysicsVec ToLocal(PhysicsVec p)
        {
            PhysicsVec d = p - Center;
            return new PhysicsVec(PhysicsVec.Dot(d, AxisX), PhysicsVec.Dot(d, AxisY), PhysicsVec.Dot(d, AxisZ));
        }

        public PhysicsVec ToLocalDirection(PhysicsVec d) =>
            new PhysicsVec(PhysicsVec.Dot(d, AxisX), PhysicsVec.Dot(d, AxisY), PhysicsVec.Dot(d, AxisZ));

        public PhysicsVec FromLocal(PhysicsVec l) => Center + AxisX * l.X + AxisY * l.Y + AxisZ * l.Z;

        /// <summary>The shape moved by an offset.</summary>
        public PhysicsShape Translated(PhysicsVec offset)
        {
            PhysicsShape s = this;
            s.A = A + offset;
            s.B = B + offset;
            s.Center = Center + offset;
            s.Min = Min + offset;
            s.Max = Max + offset;
            return s;
        }

        /// <summary>The extent of the shape along a unit axis: [lo, hi].</summary>
        public void Project(PhysicsVec n, out double lo, out double hi)
        {
            if (IsBox)
            {
                double c = PhysicsVec.Dot(Center, n);
                double r = Math.Abs(PhysicsVec.Dot(AxisX, n)) * Half.X
                    + Math.Abs(PhysicsVec.Dot(AxisY, n)) * Half.Y
                    + Math.Abs(PhysicsVec.Dot(AxisZ, n)) * Half.Z;
                lo = c - r;
                hi = c + r;
            }
            else
            {
                double a = PhysicsVec.Dot(A, n);
                double b = PhysicsVec.Dot(B, n);
                lo = Math.Min(a, b) - Radius;
                hi = Math.Max(a, b) + Radius;
            }
        }
    }

    /// <summary>Where a sweep first touches a shape.</summary>
    internal struct PhysicsSweepHit
    {
        public double Distance;
        public PhysicsVec Point;
        public PhysicsVec Normal;
        public bool StartedInside;
    }

    /// <summary>Distances, overlaps, sweeps and penetration between physics shapes.</summary>
    internal static class PhysicsGeometry
    {
        /// <summary>Overlap deeper than this counts as overlapping (metres); shallower is touching.</summary>
        internal const double k_Tolerance = 1e-5;

        /// <summary>A sweep counts as touching once the gap is this small (lets thin and flat boxes be hit).</summary>
        const double k_Contact = 1e-7;

        const double k_RootTolerance = 1e-7;
        const double k_GoldenRatio = 0.6180339887498949;

        // ------------------------------------------------------------------ distances

        /// <summary>Closest points between segments p1-q1 and p2-q2; returns their distance.</summary>
        internal static double SegmentSegment(PhysicsVec p1, PhysicsVec q1, PhysicsVec p2, PhysicsVec q2, out PhysicsVec c1, out PhysicsVec c2)
        {
            PhysicsVec d1 = q1 - p1;
            PhysicsVec d2 = q2 - p2;
            PhysicsVec r = p1 - p2;
            double a = d1.SqrLength;
            double e = d2.SqrLength;
            double f = PhysicsVec.Dot(d2, r);
            double s;
            double t;
            const double k_Eps = 1e-24;
            if (a <= k_Eps && e <= k_Eps)
            {
                s = 0.0;
                t = 0.0;
            }
            else if (a <= k_Eps)
            {
                s = 0.0;
                t = Clamp01(f / e);
            }
            else
            {
                double c = PhysicsVec.Dot(d1, r);
                if (e <= k_Eps)
                {
                    t = 0.0;
                    s = Clamp01(-c / a);
                }
                else
                {
                    double b = PhysicsVec.Dot(d1, d2);
                    double denom = a * e - b * b;
                    s = denom > 1e-12 * a * e ? Clamp01((b * f - c * e) / denom) : 0.0;
                    t = (b * s + f) / e;
                    if (t < 0.0)
                    {
                        t = 0.0;
                        s = Clamp01(-c / a);
                    }
                    else if (t > 1.0)
                    {
                        t = 1.0;
                        s = Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return (c1 - c2).Length;
        }

        /// <summary>
        /// Closest points between segment a0-a1 and a box; returns their distance (0 when the segment
        /// touches or enters the box). Exact: the squared distance is a convex piecewise quadratic.
        /// </summary>
        internal static double SegmentBox(PhysicsVec a0, PhysicsVec a1, in PhysicsShape box, out PhysicsVec onSegment, out PhysicsVec onBox)
        {
            PhysicsVec p = box.ToLocal(a0);
            PhysicsVec d = box.ToLocalDirection(a1 - a0);
            PhysicsVec h = box.Half;

            Span<double> cuts = stackalloc double[8];
            int count = 0;
            cuts[count++] = 0.0;
            for (int i = 0; i < 3; i++)
            {
                double di = d[i];
                if (Math.Abs(di) < 1e-300)
                {
                    continue;
                }
                double t1 = (h[i] - p[i]) / di;
                double t2 = (-h[i] - p[i]) / di;
                if (t1 > 0.0 && t1 < 1.0)
                {
                    cuts[count++] = t1;
                }
                if (t2 > 0.0 && t2 < 1.0)
                {
                    cuts[count++] = t2;
                }
            }
            cuts[count++] = 1.0;
            // Insertion sort of the few cut points.
            for (int i = 1; i < count; i++)
            {
                double v = cuts[i];
                int j = i - 1;
                while (j >= 0 && cuts[j] > v)
                {
                    cuts[j + 1] = cuts[j];
                    j--;
                }
                cuts[j + 1] = v;
            }

            double bestT = 0.0;
            double bestG = double.PositiveInfinity;
            for (int k = 0; k + 1 < count; k++)
            {
                double t0 = cuts[k];
                double t1 = cuts[k + 1];
                double tm = 0.5 * (t0 + t1);
                double qa = 0.0;
                double qb = 0.0;
                for (int i = 0; i < 3; i++)
                {
                    double v = p[i] + tm * d[i];
                    double e;
                    if (v > h[i])
                    {
                        e = p[i] - h[i];
                    }
                    else if (v < -h[i])
                    {
                        e = p[i] + h[i];
                    }
                    else
                    {
                        continue;
                    }
                    qa += d[i] * d[i];
                    qb += 2.0 * e * d[i];
                }
                double t = qa > 1e-300 ? Math.Clamp(-qb / (2.0 * qa), t0, t1) : t0;
                double g = OutsideSqr(p, d, h, t);
                if (g < bestG)
                {
                    bestG = g;
                    bestT = t;
                }
            }

            PhysicsVec local = p + d * bestT;
            PhysicsVec clamped = new PhysicsVec(
                Math.Clamp(local.X, -h.X, h.X),
                Math.Clamp(local.Y, -h.Y, h.Y),
                Math.Clamp(local.Z, -h.Z, h.Z));
            onSegment = a0 + (a1 - a0) * bestT;
            onBox = box.FromLocal(clamped);
            return Math.Sqrt(bestG);
        }

        static double OutsideSqr(PhysicsVec p, PhysicsVec d, PhysicsVec h, double t)
        {
            double g = 0.0;
            for (int i = 0; i < 3; i++)
            {
                double v = Math.Abs(p[i] + t * d[i]) - h[i];
                if (v > 0.0)
                {
                    g += v * v;
                }
            }
            return g;
        }

        /// <summary>
        /// Gap between a rounded shape (moved by offset) and another shape: distance between their
        /// cores minus both radii. Negative when they overlap (a box's inside counts as 0 distance).
        /// </summary>
        internal static double Gap(in PhysicsShape rounded, PhysicsVec offset, in PhysicsShape other, out PhysicsVec onRounded, out PhysicsVec onOther)
        {
            PhysicsVec a0 = rounded.A + offset;
            PhysicsVec a1 = rounded.B + offset;
            if (other.IsBox)
            {
                return SegmentBox(a0, a1, other, out onRounded, out onOther) - rounded.Radius;
            }
            return SegmentSegment(a0, a1, other.A, other.B, out onRounded, out onOther) - rounded.Radius - other.Radius;
        }

        internal static bool AabbOverlap(in PhysicsShape a, in PhysicsShape b, double margin)
        {
            return a.Min.X <= b.Max.X + margin && a.Max.X >= b.Min.X - margin
                && a.Min.Y <= b.Max.Y + margin && a.Max.Y >= b.Min.Y - margin
                && a.Min.Z <= b.Max.Z + margin && a.Max.Z >= b.Min.Z - margin;
        }

        // ------------------------------------------------------------------ overlap

        /// <summary>Whether two shapes overlap by more than the tolerance.</summary>
        internal static bool Overlaps(in PhysicsShape a, in PhysicsShape b)
        {
            if (!AabbOverlap(a, b, 0.0))
            {
                return false;
            }
            if (!a.IsBox)
            {
                return Gap(a, PhysicsVec.Zero, b, out _, out _) < -k_Tolerance;
            }
            if (!b.IsBox)
            {
                return Gap(b, PhysicsVec.Zero, a, out _, out _) < -k_Tolerance;
            }
            return BoxBoxSat(a, b, out _, out double depth) && depth > k_Tolerance;
        }

        // ------------------------------------------------------------------ penetration

        /// <summary>
        /// The shortest translation that moves shape a out of shape b: a unit direction and a
        /// distance. False when they do not overlap.
        /// </summary>
        internal static bool Penetration(in PhysicsShape a, in PhysicsShape b, out PhysicsVec direction, out double distance)
        {
            direction = PhysicsVec.Zero;
            distance = 0.0;
            if (!AabbOverlap(a, b, 0.0))
            {
                return false;
            }
            if (!a.IsBox && !b.IsBox)
            {
                return RoundedRounded(a, b, out direction, out distance);
            }
            if (!a.IsBox)
            {
                return RoundedBox(a, b, out direction, out distance);
            }
            if (!b.IsBox)
            {
                bool hit = RoundedBox(b, a, out PhysicsVec outOfA, out distance);
                direction = -outOfA;
                return hit;
            }
            if (BoxBoxSat(a, b, out direction, out distance) && distance > 0.0)
            {
                return true;
            }
            direction = PhysicsVec.Zero;
            distance = 0.0;
            return false;
        }

        static bool RoundedRounded(in PhysicsShape a, in PhysicsShape b, out PhysicsVec direction, out double distance)
        {
            double d = SegmentSegment(a.A, a.B, b.A, b.B, out PhysicsVec pa, out PhysicsVec pb);
            distance = a.Radius + b.Radius - d;
            if (distance <= 0.0)
            {
                direction = PhysicsVec.Zero;
                distance = 0.0;
                return false;
            }
            if (d > 1e-9)
            {
                direction = (pa - pb) / d;
                return true;
            }
            // The cores cross or coincide: push across both axes, else away from b's axis, else up.
            PhysicsVec axisA = a.B - a.A;
            PhysicsVec axisB = b.B - b.A;
            PhysicsVec centers = a.Center - b.Center;
            PhysicsVec n = PhysicsVec.Cross(axisA, axisB);
            if (n.SqrLength > 1e-18)
            {
                n = n.Normalized();
                direction = PhysicsVec.Dot(n, centers) < 0.0 ? -n : n;
                return true;
            }
            PhysicsVec axis = axisB.SqrLength > 1e-18 ? axisB.Normalized() : (axisA.SqrLength > 1e-18 ? axisA.Normalized() : PhysicsVec.Zero);
            PhysicsVec side = centers - axis * PhysicsVec.Dot(centers, axis);
            if (side.SqrLength > 1e-18)
            {
                direction = side.Normalized();
            }
            else if (axis.SqrLength > 0.0)
            {
                direction = axis.AnyPerpendicular();
            }
            else
            {
                direction = new PhysicsVec(0.0, 1.0, 0.0);
            }
            return true;
        }

        /// <summary>Pushes the rounded shape a out of the box b.</summary>
        static bool RoundedBox(in PhysicsShape a, in PhysicsShape b, out PhysicsVec direction, out double distance)
        {
            double d = SegmentBox(a.A, a.B, b, out PhysicsVec pa, out PhysicsVec pb);
            if (d > 1e-9)
            {
                distance = a.Radius - d;
                if (distance <= 0.0)
                {
                    direction = PhysicsVec.Zero;
                    distance = 0.0;
                    return false;
                }
                direction = (pa - pb) / d;
                return true;
            }

            // The core segment touches or enters the box: separating axes of segment and box.
            PhysicsVec seg = a.B - a.A;
            Span<PhysicsVec> axes = stackalloc PhysicsVec[6];
            int count = 0;
            axes[count++] = b.AxisX;
            axes[count++] = b.AxisY;
            axes[count++] = b.AxisZ;
            if (seg.SqrLength > 1e-18)
            {
                for (int i = 0; i < 3; i++)
                {
                    PhysicsVec c = PhysicsVec.Cross(seg, b.Axis(i));
                    if (c.SqrLength > 1e-12 * seg.SqrLength)
                    {
                        axes[count++] = c.Normalized();
                    }
                }
            }
            PhysicsShape core = a;
            core.Radius = 0.0;
            distance = double.PositiveInfinity;
            direction = new PhysicsVec(0.0, 1.0, 0.0);
            for (int i = 0; i < count; i++)
            {
                PhysicsVec n = axes[i];
                core.Project(n, out double aLo, out double aHi);
                b.Project(n, out double bLo, out double bHi);
                double pushPositive = bHi - aLo;
                double pushNegative = aHi - bLo;
                if (pushPositive < distance)
                {
                    distance = pushPositive;
                    direction = n;
                }
                if (pushNegative < distance)
                {
                    distance = pushNegative;
                    direction = -n;
                }
            }
            distance += a.Radius;
            return distance > 0.0;
        }

        /// <summary>Separating-axis test of two boxes; on overlap gives the push of a out of b.</summary>
        static bool BoxBoxSat(in PhysicsShape a, in PhysicsShape b, out PhysicsVec direction, out double depth)
        {
            direction = PhysicsVec.Zero;
            depth = double.PositiveInfinity;
            for (int k = 0; k < 15; k++)
            {
                PhysicsVec n;
                if (k < 3)
                {
                    n = a.Axis(k);
                }
                else if (k < 6)
                {
                    n = b.Axis(k - 3);
                }
                else
                {
                    int i = (k - 6) / 3;
                    int j = (k - 6) % 3;
                    n = PhysicsVec.Cross(a.Axis(i), b.Axis(j));
                    if (n.SqrLength < 1e-12)
                    {
                        continue;
                    }
                    n = n.Normalized();
                }
                a.Project(n, out double aLo, out double aHi);
                b.Project(n, out double bLo, out double bHi);
                double pushPositive = bHi - aLo;
                double pushNegative = aHi - bLo;
                if (pushPositive <= 0.0 || pushNegative <= 0.0)
                {
                    direction = PhysicsVec.Zero;
                    depth = 0.0;
                    return false;
                }
                if (pushPositive < depth)
                {
                    depth = pushPositive;
                    direction = n;
                }
                if (pushNegative < depth)
                {
                    depth = pushNegative;
                    direction = -n;
                }
            }
            return true;
        }

        // ------------------------------------------------------------------ sweeps

        /// <summary>
        /// Conservative test that a rounded shape swept along a unit direction for a distance can
        /// reach the target's box of bounds at all (a slab test of the path of its bounding sphere).
        /// </summary>
        internal static bool SweepMayHit(in PhysicsShape mover, PhysicsVec direction, double maxDistance, in PhysicsShape target)
        {
            PhysicsVec origin = mover.Center;
            double grow = (mover.B - mover.A).Length * 0.5 + mover.Radius + 1e-6;
            double tMin = 0.0;
            double tMax = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                double o = origin[i];
                double d = direction[i];
                double lo = target.Min[i] - grow;
                double hi = target.Max[i] + grow;
                if (Math.Abs(d) < 1e-15)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }
                    continue;
                }
                double t1 = (lo - o) / d;
                double t2 = (hi - o) / d;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sweeps a rounded shape (a ray when isRay: a point of radius 0) along a unit direction up
        /// to maxDistance and finds where it first touches the target. A shape that starts
        /// overlapping reports distance 0, point zero and the normal opposite the direction; a ray
        /// that starts inside the target reports nothing.
        /// </summary>
        internal static bool Sweep(in PhysicsShape mover, PhysicsVec direction, double maxDistance, in PhysicsShape target, bool isRay, out PhysicsSweepHit hit)
        {
            hit = default;
            if (!SweepMayHit(mover, direction, maxDistance, target))
            {
                return false;
            }

            double f0 = Gap(mover, PhysicsVec.Zero, target, out _, out _);
            if (isRay)
            {
                if (f0 <= k_Contact)
                {
                    return false;
                }
            }
            else if (f0 < -k_Tolerance)
            {
                hit.StartedInside = true;
                hit.Distance = 0.0;
                hit.Point = PhysicsVec.Zero;
                hit.Normal = -direction;
                return true;
            }
            else if (f0 <= k_Contact)
            {
                // Touching: a hit at distance 0 only when the move goes further in.
                double probe = Math.Min(maxDistance, 1e-4);
                if (probe <= 0.0 || Gap(mover, direction * probe, target, out _, out _) >= f0 - 1e-9)
                {
                    return false;
                }
                FillContact(mover, direction, 0.0, target, ref hit);
                return true;
            }

            if (maxDistance <= 0.0)
            {
                return false;
            }

            // The gap along the path is convex and changes at most as fast as the shape moves.
            double hi = -1.0;
            double fEnd = Gap(mover, direction * maxDistance, target, out _, out _);
            if (fEnd <= k_Contact)
            {
                hi = maxDistance;
            }
            else if (f0 - maxDistance < k_Contact && fEnd - maxDistance < k_Contact)
            {
                double a = 0.0;
                double b = maxDistance;
                double x1 = b - k_GoldenRatio * (b - a);
                double x2 = a + k_GoldenRatio * (b - a);
                double f1 = Gap(mover, direction * x1, target, out _, out _);
                double f2 = Gap(mover, direction * x2, target, out _, out _);
                for (int iteration = 0; iteration < 200; iteration++)
                {
                    if (f1 <= k_Contact)
                    {
                        hi = x1;
                        break;
                    }
                    if (f2 <= k_Contact)
                    {
                        hi = x2;
                        break;
                    }
                    if (Math.Min(f1, f2) - (b - a) > k_Contact || b - a < 1e-10)
                    {
                        break;
                    }
                    if (f1 < f2)
                    {
                        b = x2;
                        x2 = x1;
                        f2 = f1;
                        x1 = b - k_GoldenRatio * (b - a);
                        f1 = Gap(mover, direction * x1, target, out _, out _);
                    }
                    else
                    {
                        a = x1;
                        x1 = x2;
                        f1 = f2;
                        x2 = a + k_GoldenRatio * (b - a);
                        f2 = Gap(mover, direction * x2, target, out _, out _);
                    }
                }
            }
            if (hi < 0.0)
            {
                return false;
            }

            double lo = 0.0;
            for (int iteration = 0; iteration < 100 && hi - lo > k_RootTolerance; iteration++)
            {
                double mid = 0.5 * (lo + hi);
                if (Gap(mover, direction * mid, target, out _, out _) <= k_Contact)
                {
                    hi = mid;
                }
                else
                {
                    lo = mid;
                }
            }

            FillContact(mover, direction, lo, target, ref hit);
            return true;
        }

        static void FillContact(in PhysicsShape mover, PhysicsVec direction, double distance, in PhysicsShape target, ref PhysicsSweepHit hit)
        {
            Gap(mover, direction * distance, target, out PhysicsVec onMover, out PhysicsVec onTarget);
            PhysicsVec separation = onMover - onTarget;
            double length = separation.Length;
            double targetRadius = target.IsBox ? 0.0 : target.Radius;
            PhysicsVec normal;
            if (mover.Radius + targetRadius > 1e-6 && length > 1e-9)
            {
                normal = separation / length;
            }
            else if (target.IsBox)
            {
                // A ray meeting a box: the face it crosses.
                PhysicsVec local = target.ToLocal(onMover);
                int best = 0;
                double bestOut = double.NegativeInfinity;
                for (int i = 0; i < 3; i++)
                {
                    double outside = Math.Abs(local[i]) - target.Half[i];
                    if (outside > bestOut)
                    {
                        bestOut = outside;
                        best = i;
                    }
                }
                normal = local[best] < 0.0 ? -target.Axis(best) : target.Axis(best);
            }
            else if (length > 1e-12)
            {
                normal = separation / length;
            }
            else
            {
                normal = -direction;
            }
            hit.StartedInside = false;
            hit.Distance = distance;
            hit.Normal = normal;
            hit.Point = onTarget + normal * targetRadius;
        }

        static double Clamp01(double v) => v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
    }
}
