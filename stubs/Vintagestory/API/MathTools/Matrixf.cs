// Stand-in for the game's Matrixf (Vintagestory.API.Client): a mutable 4x4 column-major matrix whose operations chain.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public class Matrixf
{
    public float[] Values { get; } = Mat4f.Create();

    public static Matrixf Create() => new();
    public Matrixf Identity() { Mat4f.Identity(Values); return this; }
    public Matrixf Set(float[] values) { Array.Copy(values, Values, 16); return this; }
    /// <summary>this = this * matrix, so matrix applies to a vertex first.</summary>
    public Matrixf Mul(float[] matrix) { Mat4f.Mul(Values, Values, matrix); return this; }
    public Matrixf Invert() { Mat4f.Invert(Values, Values); return this; }
    public Matrixf Clone() => new Matrixf().Set(Values);
}
