// Stand-in for the game's vector and size types (Vintagestory.API.MathTools): plain classes with the members RenriLia uses.
namespace Vintagestory.API.MathTools;

public class Vec2i(int x, int y)
{
    public int X = x, Y = y;
    public int this[int index] => index == 0 ? X : Y;
    public Vec2i Copy() => new(X, Y);
    public static Vec2i operator +(Vec2i a, Vec2i b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2i operator -(Vec2i a, Vec2i b) => new(a.X - b.X, a.Y - b.Y);
}

public class Vec2f(float x, float y)
{
    public float X = x, Y = y;
    public Vec2f Clone() => new(X, Y);
    public static Vec2f operator +(Vec2f a, Vec2i b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2f operator /(Vec2f a, float s) => new(a.X / s, a.Y / s);
}

public class Vec2d(double x, double y)
{
    public double X = x, Y = y;
    public static Vec2d operator +(Vec2d a, Vec2d b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2d operator -(Vec2d a, Vec2d b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2d operator /(Vec2d a, double s) => new(a.X / s, a.Y / s);
}

public class Vec3i(int x, int y, int z)
{
    public int X = x, Y = y, Z = z;
    public Vec2i XZ => new(X, Z);
    public Vec3i Clone() => new(X, Y, Z);
}

public class Vec3f
{
    public float X, Y, Z;
    public Vec3f() { }
    public Vec3f(float x, float y, float z) => Set(x, y, z);
    public Vec3f(float[] values) => Set(values[0], values[1], values[2]);

    public Vec3f Set(float x, float y, float z)
    {
        X = x; Y = y; Z = z;
        return this;
    }

    public Vec3f Clone() => new(X, Y, Z);
    public static Vec3f operator +(Vec3f a, Vec3f b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3f operator -(Vec3f a, Vec3f b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3f operator *(Vec3f a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vec3f operator *(float s, Vec3f a) => a * s;
    public static Vec3f operator /(Vec3f a, float s) => new(a.X / s, a.Y / s, a.Z / s);
}

public class Vec3d
{
    public double X, Y, Z;
    public Vec3d() { }
    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public Vec3d Clone() => new(X, Y, Z);
    public Vec3f ToVec3f() => new((float)X, (float)Y, (float)Z);

    /// <summary>Scales in place.</summary>
    public Vec3d Mul(double s)
    {
        X *= s; Y *= s; Z *= s;
        return this;
    }

    public static Vec3d operator +(Vec3d a, Vec3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3d operator -(Vec3d a, Vec3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3d operator *(Vec3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vec3d operator /(Vec3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
}

public class Vec4f(float x, float y, float z, float w)
{
    public float X = x, Y = y, Z = z, W = w;
    public Vec3f XYZ => new(X, Y, Z);
    public Vec4f Clone() => new(X, Y, Z, W);
}

public class Vec4i(int x, int y, int z, int w)
{
    public int X = x, Y = y, Z = z, W = w;
}

public class Size2i(int width, int height)
{
    public int Width = width, Height = height;
    public Size2i Clone() => new(Width, Height);
}

public class BlockPos(int x, int y, int z)
{
    /// <summary>
    /// Equals is not overridden, so two BlockPos with the same coordinates share a hash but still
    /// compare unequal; the game's BlockPos compares its coordinates.
    /// </summary>
    public int X = x, Y = y, Z = z;
    // Value-based, since RenriLia keys its chunk work items by the hash of a chunk's origin.
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}
