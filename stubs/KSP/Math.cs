// Stand-in (game): KSP's double-precision math types Vector3d and QuaternionD (global namespace).
using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Double-precision vector and quaternion types provide arithmetic, dot, cross and projection
/// helpers, and angles in degrees. They convert implicitly to and from Unity's Vector3 and
/// Quaternion, narrowing to float on the way back. Vector3d's == compares within a small
/// squared-distance tolerance, while Equals compares components exactly.
/// </summary>
public struct Vector3d : IEquatable<Vector3d>
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public Vector3d(double x, double y) { this.x = x; this.y = y; z = 0; }
    public double this[int i]
    {
        get { switch (i) { case 0: return x; case 1: return y; case 2: return z; default: throw new IndexOutOfRangeException("Invalid Vector3d index!"); } }
        set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException("Invalid Vector3d index!"); } }
    }
    public static Vector3d zero => new Vector3d(0, 0, 0);
    public static Vector3d one => new Vector3d(1, 1, 1);
    public static Vector3d up => new Vector3d(0, 1, 0);
    public static Vector3d down => new Vector3d(0, -1, 0);
    public static Vector3d left => new Vector3d(-1, 0, 0);
    public static Vector3d right => new Vector3d(1, 0, 0);
    public static Vector3d forward => new Vector3d(0, 0, 1);
    public static Vector3d back => new Vector3d(0, 0, -1);
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public Vector3d normalized => Normalize(this);
    public void Normalize() { this = Normalize(this); }
    public Vector3d xzy => new Vector3d(x, z, y);
    public Vector3d Reorder(int order)
    {
        switch (order)
        {
            case 123: return new Vector3d(x, y, z); case 132: return new Vector3d(x, z, y); case 213: return new Vector3d(y, x, z);
            case 231: return new Vector3d(y, z, x); case 312: return new Vector3d(z, x, y); case 321: return new Vector3d(z, y, x);
            default: throw new ArgumentException("Invalid order", nameof(order));
        }
    }
    public static Vector3d Normalize(Vector3d v) { double m = v.magnitude; return m > 1e-15 ? v / m : zero; }
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static double Distance(Vector3d a, Vector3d b) => (a - b).magnitude;
    public static double SqrMagnitude(Vector3d v) => v.sqrMagnitude;
    public static double Magnitude(Vector3d v) => v.magnitude;
    public static Vector3d Scale(Vector3d a, Vector3d b) => new Vector3d(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3d Lerp(Vector3d a, Vector3d b, double t) { t = t < 0 ? 0 : (t > 1 ? 1 : t); return a + (b - a) * t; }
    public static Vector3d Project(Vector3d v, Vector3d n) { double s = Dot(n, n); return s < double.Epsilon ? zero : n * (Dot(v, n) / s); }
    public static Vector3d Exclude(Vector3d n, Vector3d v) => v - Project(v, n);
    public static Vector3d ProjectOnPlane(Vector3d v, Vector3d n) => v - Project(v, n);
    public static double Angle(Vector3d a, Vector3d b)
    {
        double den = Math.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
        if (den < 1e-30) return 0;
        return Math.Acos(Math.Max(-1, Math.Min(1, Dot(a, b) / den))) * (180.0 / Math.PI);
    }
    public static Vector3d Min(Vector3d a, Vector3d b) => new Vector3d(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    public static Vector3d Max(Vector3d a, Vector3d b) => new Vector3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    // Mixed with Unity's Vector3: the result is double precision.
    public static Vector3d operator +(Vector3d a, Vector3 b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator +(Vector3 a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3 b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3 a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public static Vector3d operator *(Vector3d a, float d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(float d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, float d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3d a, Vector3 b) => a == (Vector3d)b;
    public static bool operator !=(Vector3d a, Vector3 b) => !(a == (Vector3d)b);
    public static bool operator ==(Vector3 a, Vector3d b) => (Vector3d)a == b;
    public static bool operator !=(Vector3 a, Vector3d b) => !((Vector3d)a == b);
    public static bool operator ==(Vector3d a, Vector3d b) => (a - b).sqrMagnitude < 1e-22;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public bool Equals(Vector3d o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
    public override bool Equals(object o) => o is Vector3d v && Equals(v);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
    public override string ToString() => "[" + x.ToString("G6", CultureInfo.InvariantCulture) + ", " + y.ToString("G6", CultureInfo.InvariantCulture) + ", " + z.ToString("G6", CultureInfo.InvariantCulture) + "]";
    public string ToString(string f) => "[" + x.ToString(f, CultureInfo.InvariantCulture) + ", " + y.ToString(f, CultureInfo.InvariantCulture) + ", " + z.ToString(f, CultureInfo.InvariantCulture) + "]";
}

public struct QuaternionD
{
    public double x, y, z, w;
    public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static QuaternionD identity => new QuaternionD(0, 0, 0, 1);
    public static QuaternionD operator *(QuaternionD a, QuaternionD b) => new QuaternionD(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3d operator *(QuaternionD q, Vector3d v)
    {
        double tx = 2 * (q.y * v.z - q.z * v.y), ty = 2 * (q.z * v.x - q.x * v.z), tz = 2 * (q.x * v.y - q.y * v.x);
        return new Vector3d(v.x + q.w * tx + (q.y * tz - q.z * ty), v.y + q.w * ty + (q.z * tx - q.x * tz), v.z + q.w * tz + (q.x * ty - q.y * tx));
    }
    public static QuaternionD AngleAxis(double angle, Vector3d axis)
    {
        Vector3d n = axis.normalized; double h = angle * Math.PI / 360.0, s = Math.Sin(h);
        return new QuaternionD(n.x * s, n.y * s, n.z * s, Math.Cos(h));
    }
    public static QuaternionD Inverse(QuaternionD q)
    {
        double n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return n < 1e-300 ? identity : new QuaternionD(-q.x / n, -q.y / n, -q.z / n, q.w / n);
    }
    public static QuaternionD Euler(double ex, double ey, double ez)
    {
        double hx = ex * Math.PI / 360.0, hy = ey * Math.PI / 360.0, hz = ez * Math.PI / 360.0;
        return new QuaternionD(0, Math.Sin(hy), 0, Math.Cos(hy)) * new QuaternionD(Math.Sin(hx), 0, 0, Math.Cos(hx)) * new QuaternionD(0, 0, Math.Sin(hz), Math.Cos(hz));
    }
    public static implicit operator Quaternion(QuaternionD q) => new Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w);
    public static implicit operator QuaternionD(Quaternion q) => new QuaternionD(q.x, q.y, q.z, q.w);
    public override string ToString() => "(" + x.ToString("F5", CultureInfo.InvariantCulture) + ", " + y.ToString("F5", CultureInfo.InvariantCulture) + ", " + z.ToString("F5", CultureInfo.InvariantCulture) + ", " + w.ToString("F5", CultureInfo.InvariantCulture) + ")";
}
