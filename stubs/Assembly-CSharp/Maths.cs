/*
 * Stand-in for the game's double-precision space maths (VectorLF3, AstroData, Maths), computed as
 * the game does: positions in universe space are doubles, rotations are Unity quaternions.
 */
using System;
using UnityEngine;

/// <summary>A vector of doubles, for universe-space positions.</summary>
public struct VectorLF3
{
    public double x, y, z;

    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public VectorLF3(Vector3 v) { x = v.x; y = v.y; z = v.z; }

    public static VectorLF3 zero => new VectorLF3(0, 0, 0);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public VectorLF3 normalized
    {
        get
        {
            double m = magnitude;
            return m > 1e-20 ? new VectorLF3(x / m, y / m, z / m) : zero;
        }
    }

    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static VectorLF3 operator -(VectorLF3 a) => new VectorLF3(-a.x, -a.y, -a.z);
    public static VectorLF3 operator *(VectorLF3 a, double d) => new VectorLF3(a.x * d, a.y * d, a.z * d);
    public static VectorLF3 operator *(double d, VectorLF3 a) => a * d;
    public static VectorLF3 operator /(VectorLF3 a, double d) => new VectorLF3(a.x / d, a.y / d, a.z / d);
    public static VectorLF3 operator +(VectorLF3 a, Vector3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator -(VectorLF3 a, Vector3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);

    public static implicit operator VectorLF3(Vector3 v) => new VectorLF3(v.x, v.y, v.z);
    public static implicit operator Vector3(VectorLF3 v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

    public static double Dot(VectorLF3 a, VectorLF3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static VectorLF3 Cross(VectorLF3 a, VectorLF3 b) =>
        new VectorLF3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
}

/// <summary>Where a planet or star stands in universe space now and on the next tick.</summary>
public struct AstroData
{
    public int id;
    public VectorLF3 uPos;
    public VectorLF3 uPosNext;
    public Quaternion uRot;
    public Quaternion uRotNext;
    public float uRadius;
}

/// <summary>Rotations of double vectors by quaternions.</summary>
public static class Maths
{
    public static VectorLF3 QRotateLF(Quaternion q, VectorLF3 v)
    {
        // v' = v + 2w(u x v) + 2u x (u x v), u the vector part.
        var u = new VectorLF3(q.x, q.y, q.z);
        var t = VectorLF3.Cross(u, v) * 2.0;
        return v + t * q.w + VectorLF3.Cross(u, t);
    }

    public static VectorLF3 QInvRotateLF(Quaternion q, VectorLF3 v) => QRotateLF(Quaternion.Inverse(q), v);

    public static void QInvRotateLF_refout(ref Quaternion q, ref VectorLF3 v, out VectorLF3 result) => result = QInvRotateLF(q, v);

    /// <summary>The forward and up axes of a rotation.</summary>
    public static void ForwardUp(Quaternion q, ref Vector3 forward, out Vector3 up)
    {
        forward = q * Vector3.forward;
        up = q * Vector3.up;
    }
}
