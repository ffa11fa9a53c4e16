// Stand-in for the game's Mat4f (Vintagestory.API.MathTools): 4x4 float matrices stored column-major in float[16], as OpenGL expects.
namespace Vintagestory.API.MathTools;

public static class Mat4f
{
    public static float[] Create() => Identity(new float[16]);

    public static float[] Identity(float[] output)
    {
        Array.Clear(output, 0, 16);
        output[0] = output[5] = output[10] = output[15] = 1;
        return output;
    }

    /// <summary>output = a * b; output may be a or b.</summary>
    public static float[] Mul(float[] output, float[] a, float[] b)
    {
        Span<float> r = stackalloc float[16];
        for (int col = 0; col < 4; col++)
            for (int row = 0; row < 4; row++)
                r[col * 4 + row] = a[row] * b[col * 4] + a[4 + row] * b[col * 4 + 1] + a[8 + row] * b[col * 4 + 2] + a[12 + row] * b[col * 4 + 3];
        r.CopyTo(output);
        return output;
    }

    /// <summary>Gauss-Jordan elimination; output may be a. The storage order does not matter,
    /// since the inverse of the transpose is the transpose of the inverse.</summary>
    public static float[] Invert(float[] output, float[] a)
    {
        var m = new double[4, 8];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
            {
                m[r, c] = a[r * 4 + c];
                m[r, c + 4] = r == c ? 1 : 0;
            }
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++)
                if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
            for (int k = 0; k < 8; k++) (m[c, k], m[p, k]) = (m[p, k], m[c, k]);
            double d = m[c, c];
            for (int k = 0; k < 8; k++) m[c, k] /= d;
            for (int r = 0; r < 4; r++)
            {
                if (r == c) continue;
                double f = m[r, c];
                for (int k = 0; k < 8; k++) m[r, k] -= f * m[c, k];
            }
        }
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++) output[r * 4 + c] = (float)m[r, c + 4];
        return output;
    }

    /// <summary>Right-handed perspective projection mapping depth near..far to clip z -1..1.</summary>
    public static float[] Perspective(float[] output, float fovy, float aspect, float near, float far)
    {
        float f = 1 / MathF.Tan(fovy / 2);
        Array.Clear(output, 0, 16);
        output[0] = f / aspect;
        output[5] = f;
        output[10] = (far + near) / (near - far);
        output[11] = -1;
        output[14] = 2 * far * near / (near - far);
        return output;
    }

    /// <summary>View matrix of a camera at eye looking at center; the camera looks down its -Z.</summary>
    public static float[] LookAt(float[] output, float[] eye, float[] center, float[] up)
    {
        float[] z = Normalize([eye[0] - center[0], eye[1] - center[1], eye[2] - center[2]]);
        float[] x = Normalize(Cross(up, z));
        float[] y = Cross(z, x);
        for (int i = 0; i < 3; i++)
        {
            output[i * 4] = x[i];
            output[i * 4 + 1] = y[i];
            output[i * 4 + 2] = z[i];
            output[i * 4 + 3] = 0;
        }
        output[12] = -(x[0] * eye[0] + x[1] * eye[1] + x[2] * eye[2]);
        output[13] = -(y[0] * eye[0] + y[1] * eye[1] + y[2] * eye[2]);
        output[14] = -(z[0] * eye[0] + z[1] * eye[1] + z[2] * eye[2]);
        output[15] = 1;
        return output;
    }

    static float[] Cross(float[] a, float[] b) => [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]];

    static float[] Normalize(float[] v)
    {
        float len = MathF.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        return [v[0] / len, v[1] / len, v[2] / len];
    }
}
