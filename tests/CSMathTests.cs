using RenriLia.Utils;
using Vintagestory.API.MathTools;
using Xunit;

namespace RenriLia.Tests;

public class CSMathTests
{
    [Fact]
    public void OctantTableListsCoarseLevelsFirst()
    {
        var table = new uint[CSMath.MaxOctantArraySize];
        CSMath.BuildOctantPositionsArray(CSMath.MaxOctantDepth, ref table);
        Assert.Equal(32768, table.Distinct().Count());
        Assert.All(table, i => Assert.InRange(i, 0u, 32767u));
        // The first eight entries are the corners of the eight 16-block octants (x + 32y + 1024z).
        Assert.Equal([0u, 16, 512, 528, 16384, 16400, 16896, 16912], table[..8]);
        // The first 8^k entries are the 2^k grid of the next level: here every block whose x, y, z are multiples of 8.
        Assert.All(table[..64], i => Assert.True(i % 8 == 0 && i / 32 % 8 == 0 && i / 1024 % 8 == 0));
        var wrongSize = new uint[4096];
        Assert.Throws<ArgumentException>(() => CSMath.BuildOctantPositionsArray(5, ref wrongSize));
    }

    [Fact]
    public void FrustumPlanesKeepInsidePointsPositive()
    {
        var projection = Mat4f.Perspective(Mat4f.Create(), float.DegreesToRadians(90), 1, 0.1f, 100);
        CSMath.ExtractFrustumPlanes(projection, true, out float[] planes);
        float Distance(int plane, float x, float y, float z) => planes[plane * 4] * x + planes[plane * 4 + 1] * y + planes[plane * 4 + 2] * z + planes[plane * 4 + 3];

        for (int p = 0; p < 6; p++)
        {
            Assert.Equal(1, Math.Sqrt(planes[p * 4] * planes[p * 4] + planes[p * 4 + 1] * planes[p * 4 + 1] + planes[p * 4 + 2] * planes[p * 4 + 2]), 4);
            Assert.True(Distance(p, 0, 0, -10) > 0);
        }
        // Left, top, right, bottom, near, far: a point just past each one is outside only that one.
        Assert.True(Distance(0, -11, 0, -10) < 0);
        Assert.True(Distance(1, 0, 11, -10) < 0);
        Assert.True(Distance(2, 11, 0, -10) < 0);
        Assert.True(Distance(3, 0, -11, -10) < 0);
        Assert.True(Distance(4, 0, 0, 1) < 0);
        Assert.True(Distance(5, 0, 0, -101) < 0);
        // Normalized planes give true distances: the near plane is 0.1 in front of the camera.
        Assert.Equal(9.9, Distance(4, 0, 0, -10), 3);
    }
}
