// Stand-in for the Unity engine: vectors, rotations, colours and geometry in a left-handed space (x right, y up, z forward).
using System;
using SN = System.Numerics;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    [Serializable]
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public Vector3 normalized => sqrMagnitude > 1e-10f ? this * (1f / MathF.Sqrt(sqrMagnitude)) : zero;

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        internal SN.Vector3 N => new SN.Vector3(x, y, z);
        internal static Vector3 From(SN.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    [Serializable]
    public struct Quaternion
    {
        public float x, y, z, w;

        private Quaternion(SN.Quaternion q) { x = q.X; y = q.Y; z = q.Z; w = q.W; }

        internal static readonly Quaternion Identity = new Quaternion(SN.Quaternion.Identity);

        // Rotates about z, then x, then y, each in degrees.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(Axis(SN.Vector3.UnitY, y) * Axis(SN.Vector3.UnitX, x) * Axis(SN.Vector3.UnitZ, z));

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new Quaternion(SN.Quaternion.Slerp(a.N, b.N, Mathf.Clamp01(t)));

        // Turns +z towards forward while keeping +y on the side of the world's up.
        public static Quaternion LookRotation(Vector3 forward)
        {
            float length = MathF.Sqrt(forward.sqrMagnitude);
            // A zero vector gives identity silently; Unity also logs that the viewing vector is
            // zero.
            if (length < 1e-6f) { return Identity; }
            float pitch = -MathF.Asin(Math.Clamp(forward.y / length, -1f, 1f)), yaw = MathF.Atan2(forward.x, forward.z);
            return Euler(pitch * 180f / MathF.PI, yaw * 180f / MathF.PI, 0f);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point) => Vector3.From(SN.Vector3.Transform(point.N, rotation.N));
        internal static Quaternion Combine(Quaternion first, Quaternion then) => new Quaternion(first.N * then.N);
        internal static Quaternion Inverse(Quaternion q) => new Quaternion(SN.Quaternion.Inverse(q.N));
        private static SN.Quaternion Axis(SN.Vector3 axis, float degrees) => SN.Quaternion.CreateFromAxisAngle(axis, degrees * Mathf.Deg2Rad);
        internal SN.Quaternion N => new SN.Quaternion(x, y, z, w);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Tan(float f) => MathF.Tan(f);
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        // Halves round to the even neighbour.
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    [Serializable]
    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public struct Matrix4x4
    {
        internal SN.Matrix4x4 value;

        public static Matrix4x4 identity => new Matrix4x4 { value = SN.Matrix4x4.Identity };
    }

    public struct Ray
    {
        internal readonly Vector3 origin, direction;

        internal Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct Plane
    {
        private readonly Vector3 normal;
        private readonly float distance;

        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }

        // True when the ray meets the plane ahead of its origin; enter is the distance along the ray.
        public bool Raycast(Ray ray, out float enter)
        {
            float facing = Vector3.Dot(ray.direction, normal);
            if (MathF.Abs(facing) < 1e-6f) { enter = 0f; return false; }
            enter = (-Vector3.Dot(ray.origin, normal) - distance) / facing;
            return enter > 0f;
        }
    }
}
