using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenriLia.Utils;

/// <summary>
/// Math funcs
/// </summary>
internal static class CSMath
{
	/// <summary>Matrix to transform [0,1]UV space to [-1,1]Clip space</summary>
	public static float[] UVToClip =
	[
		2, 0, 0, 0,
		0, 2, 0, 0,
		0, 0, 2, 0,
		-1, -1, -1, 1
	];

	/// <summary>Matrix to transform [-1,1]Clip space to [0,1]UV space</summary>
	public static float[] ClipToUV =
	[
		0.5f, 0, 0, 0,
		0, 0.5f, 0, 0,
		0, 0, 0.5f, 0,
		0.5f, 0.5f, 0.5f, 1
	];

	/// <param name="matrix">Matrix to extract planes from </param>
	/// <param name="normalize">whether to convert planes to vec3 normals and scalar distance components</param>
	/// <param name="planes">Output planes. Left, Top, Right, Bottom, Near, Far</param>
	public static void ExtractFrustumPlanes(float[] matrix, bool normalize, out float[] planes)
	{
		// Six planes of four floats, each a*x+b*y+c*z+d with points inside giving non-negative
		// values.
		planes = new float[24];
		// left
		planes[0] = matrix[3] + matrix[0];
		planes[1] = matrix[7] + matrix[4];
		planes[2] = matrix[11] + matrix[8];
		planes[3] = matrix[15] + matrix[12];
		// top
		planes[4] = matrix[3] - matrix[1];
		planes[5] = matrix[7] - matrix[5];
		planes[6] = matrix[11] - matrix[9];
		planes[7] = matrix[15] - matrix[13];
		// right
		planes[8] = matrix[3] - matrix[0];
		planes[9] = matrix[7] - matrix[4];
		planes[10] = matrix[11] - matrix[8];
		planes[11] = matrix[15] - matrix[12];
		// bottom
		planes[12] = matrix[3] + matrix[1];
		planes[13] = matrix[7] + matrix[5];
		planes[14] = matrix[11] + matrix[9];
		planes[15] = matrix[15] + matrix[13];
		// near
		planes[16] = matrix[3] + matrix[2];
		planes[17] = matrix[7] + matrix[6];
		planes[18] = matrix[11] + matrix[10];
		planes[19] = matrix[15] + matrix[14];
		// far
		planes[20] = matrix[3] - matrix[2];
		planes[21] = matrix[7] - matrix[6];
		planes[22] = matrix[11] - matrix[10];
		planes[23] = matrix[15] - matrix[14];

		if (normalize)
		{
			// Normalizing makes the fourth value a true signed distance so points can be tested
			// against it directly.
			for (int i = 0; i <= 5; i++) NormalizePlane(new ArraySegment<float>(planes, i * 4, 4));
		}
	}

	/// <summary>
	/// Normalizes a plane into the form normal, dist.
	/// </summary>
	/// <param name="plane">vec4 to normalize</param>
	public static void NormalizePlane(ArraySegment<float> plane)
	{
		// A plane with a zero normal divides by zero here and gives NaN or infinity.
		float length = plane[0] * plane[0] + plane[1] * plane[1] + plane[2] * plane[2];
		length = (float)Math.Sqrt(length);
		plane[0] = plane[0] / length;
		plane[1] = plane[1] / length;
		plane[2] = plane[2] / length;
		plane[3] = plane[3] / length;
	}

	/// <summary>
	/// Treats vec as a point with w = 1 and column-major layout; the w row is ignored, so no
	/// perspective divide is done.
	/// </summary>
	public static void MulWithVec3_Position(float[] matrix, Vec3f vec, Vec3f output)
	{
		float x = vec.X;
		float y = vec.Y;
		float z = vec.Z;
		output.X = matrix[0] * x + matrix[4] * y + matrix[8] * z + matrix[12];
		output.Y = matrix[1] * x + matrix[5] * y + matrix[9] * z + matrix[13];
		output.Z = matrix[2] * x + matrix[6] * y + matrix[10] * z + matrix[14];
	}

	public static void MulWithVec3d_Position(float[] matrix, Vec3d vec, Vec3d output)
	{
		double x = vec.X;
		double y = vec.Y;
		double z = vec.Z;
		output.X = matrix[0] * x + matrix[4] * y + matrix[8] * z + matrix[12];
		output.Y = matrix[1] * x + matrix[5] * y + matrix[9] * z + matrix[13];
		output.Z = matrix[2] * x + matrix[6] * y + matrix[10] * z + matrix[14];
	}

	public static void Vec3dFloor(ref Vec3d v)
	{
		v.X = Math.Floor(v.X);
		v.Y = Math.Floor(v.Y);
		v.Z = Math.Floor(v.Z);
	}

	/// <summary>
	/// Transform a view matrix and calculated fov,aspect data into world space frustum points
	/// </summary>
	/// <param name="vertices">Array of 8 verticies: [X;Y]:[NegX;PosX]:[NegY:PosY]</param>
	public static void ExtractFrustumVertices(float[] invertedViewMatrix, float vertFOV, float aspect, float start, float end, out Vec3f[] vertices)
	{
		vertices = new Vec3f[8];
		// Columns of the inverted view matrix: camera right, up, backward and position in world
		// space.
		Vec3f right = new([.. invertedViewMatrix[0..3]]);
		Vec3f up = new([.. invertedViewMatrix[4..7]]);
		Vec3f neg_forward = new([.. invertedViewMatrix[8..11]]);
		Vec3f cameraPos = new([.. invertedViewMatrix[12..15]]);

		// The forward axis is negated because view space looks down -Z.
		Vec3f startPos = neg_forward * -start + cameraPos;
		Vec3f endPos = neg_forward * -end + cameraPos;

		// Half extents grow linearly with distance; at 90 degrees FOV, distance 10 and aspect 2,
		// half height is 10 and half width 20.
		float tanHfovV = (float)Math.Tan(vertFOV * 0.5f);
		float slopeV_start = tanHfovV * start;
		float slopeH_start = slopeV_start * aspect;
		float slopeV_End = tanHfovV * end;
		float slopeH_End = slopeV_End * aspect;

		vertices[0] = startPos - right * slopeH_start - up * slopeV_start; //NNN
		vertices[1] = startPos - right * slopeH_start + up * slopeV_start; //NNP
		vertices[2] = startPos + right * slopeH_start + up * slopeV_start; //NPP
		vertices[3] = startPos + right * slopeH_start - up * slopeV_start; //NPN
		vertices[4] = endPos - right * slopeH_End - up * slopeV_End; //PNN
		vertices[5] = endPos - right * slopeH_End + up * slopeV_End; //PNP
		vertices[6] = endPos + right * slopeH_End + up * slopeV_End; //PPP
		vertices[7] = endPos + right * slopeH_End - up * slopeV_End; //PPN
	}

	/// <summary>
	/// Bounding box implied by these verticies, given current transforms
	/// </summary>
	/// <param name="vertices"></param>
	/// <param name="minBounds"></param>
	/// <param name="maxBounds"></param>
	public static void GetBoundingBox(Vec3f[] vertices, Vec3f basisSign, out Vec3f minBounds, out Vec3f maxBounds, out Vec3f geoCenter)
	{
		// The first vertex seeds the bounds and sum, so an empty array throws.
		geoCenter = vertices[0].Clone();
		minBounds = new Vec3f(geoCenter.X * basisSign.X, geoCenter.Y * basisSign.Y, geoCenter.Z * basisSign.Z);
		maxBounds = minBounds.Clone();

		Vec3f _vert = new(0, 0, 0);
		foreach (Vec3f vert in vertices[1..])
		{
			geoCenter += vert;
			_vert.Set(vert.X * basisSign.X, vert.Y * basisSign.Y, vert.Z * basisSign.Z);
			minBounds.X = minBounds.X < _vert.X ? minBounds.X : _vert.X;
			minBounds.Y = minBounds.Y < _vert.Y ? minBounds.Y : _vert.Y;
			minBounds.Z = minBounds.Z < _vert.Z ? minBounds.Z : _vert.Z;
			maxBounds.X = maxBounds.X > _vert.X ? maxBounds.X : _vert.X;
			maxBounds.Y = maxBounds.Y > _vert.Y ? maxBounds.Y : _vert.Y;
			maxBounds.Z = maxBounds.Z > _vert.Z ? maxBounds.Z : _vert.Z;
		}
		// geoCenter is the mean of all vertices, not the box center.
		geoCenter /= vertices.Length;
		// Flipped back so the returned bounds are in the original axes.
		minBounds.Set(minBounds.X * basisSign.X, minBounds.Y * basisSign.Y, minBounds.Z * basisSign.Z);
		maxBounds.Set(maxBounds.X * basisSign.X, maxBounds.Y * basisSign.Y, maxBounds.Z * basisSign.Z);
	}

	/// <summary>
	/// Matrix to transform a pixel-space x,y vector to clipspace
	/// </summary>
	/// <param name="ScreenSize"></param>
	/// <returns></returns>
	public static float[] GetPixelToClipMatrix(Size2i ScreenSize)
	{
		// Dividing the scale by size maps pixel 0..Width to -1..1; for width 800, pixel 400 lands
		// at 0.
		float[] mat = (float[])UVToClip.Clone();
		mat[0 + 0 * 4] /= ScreenSize.Width;
		mat[1 + 1 * 4] /= ScreenSize.Height;
		return mat;
	}

	/// <summary>
	/// Matrix to transform a clipspace x,y vector to pixelspace.
	/// </summary>
	/// <param name="ScreenSize"></param>
	/// <returns></returns>
	public static float[] GetClipToPixelMatrix(Size2i ScreenSize)
	{
		float[] mat = (float[])ClipToUV.Clone();
		mat[0 + 0 * 4] *= ScreenSize.Width;
		mat[1 + 1 * 4] *= ScreenSize.Height;
		// The offset terms also scale, since clip -1..1 maps to 0..Width, not 0..1.
		mat[0 + 3 * 4] *= ScreenSize.Width;
		mat[1 + 3 * 4] *= ScreenSize.Height;
		return mat;
	}

	/// <summary>
	/// Depth 5 gives 32^3 = 32768 entries, matching MaxOctantArraySize.
	/// </summary>
	public const int MaxOctantDepth = 5;
	public const int MaxOctantArraySize = 32768;

	/// <summary>
	/// Fills output array with relative positions of each index from list to list.
	/// Array must have x,y,z dimensions of 2^depth x 2^depth x 2^depth;
	/// </summary>
	/// <param name="depth">depth of octant subdivisions</param>
	/// <param name="output">preallocated array for octant positions</param>
	/// <exception cref="ArgumentException"></exception>
	public static void BuildOctantPositionsArray(int depth, ref uint[] output)
	{
		// Depth must be 1 to 5; depth d gives dimension 2^d, so depth 2 gives 4 and a 64-entry
		// array.
		uint[] LodOffsets = [16, 8, 4, 2, 1];
		// Child offsets of one octant in a 32-wide grid, ordered x, then y at 32, then z at 1024.
		uint[] IdxOffsets = [0, 1, 32, 33, 1024, 1025, 1056, 1057];
		uint Dimension = 2 * LodOffsets[LodOffsets.Length - depth];
		int expectedSize = (int)(Dimension * Dimension * Dimension);
		if (output.Length != expectedSize)
		{
			throw new ArgumentException($"Output array must be length {Dimension}^3");
		}
		int CurrentWriteEnd = 1;
		int CurrentWriteLength = 1;
		for (int level = 0; level < depth; level++)
		{
			for (int o = 1; o < 8; o++)
			{
				// Each level copies all written entries seven more times with a larger step, so
				// entries grow as 1, 8, 64 and so on.
				uint iOffset = IdxOffsets[o] * LodOffsets[level];
				for (int i = 0; i < CurrentWriteEnd; i++)
				{
					// Relies on output[0] being 0 on entry; any other start value offsets every
					// entry.
					output[CurrentWriteLength] = output[i] + iOffset;
					CurrentWriteLength++;
				}
			}
			CurrentWriteEnd = CurrentWriteLength;
		}
		return;
	}
}
