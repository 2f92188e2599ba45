// Stand-in of the Unity types that the mod uses: a vector, the float math and a texture handle.
using System;

namespace UnityEngine;

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

    public override string ToString() => FormattableString.Invariant($"({x}, {y}, {z})");
}

public static class Mathf
{
    public const float PI = (float)Math.PI;
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Clamp01(float f) => Math.Min(1f, Math.Max(0f, f));
    public static int Max(int a, int b) => Math.Max(a, b);
}

/// <summary>A texture found under a mod's Textures folder; name is its path there.</summary>
public class Texture2D
{
    public string name;
}
