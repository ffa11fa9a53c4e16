/*
 * Builds fixed camera matrices for drawing into the faces of a cube map, all from the origin.
 * These are a shared perspective, a look-at view per face, their product and the inverse of that
 * product. All are stored in arrays indexed by CubeSides.
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace RenriLia.Utils;
public class SkyboxMatrices
{
	/// <summary>
	/// Each of these arrays is filled for PosX, NegX, PosY, PosZ and NegZ.
	/// </summary>
	public float[][] ModelView = new float[6][];
	public float[][] MVP = new float[6][];
	public float[][] InvMVP = new float[6][];

	public float[] CubePerspectiveMtx = new float[16];

	public float[] Identity = new float[16];

	/// <summary>Cube map face indexes</summary>
	public enum CubeSides
	{
		PosX,
		NegX,
		PosY,
		NegY,
		PosZ,
		NegZ
	}

	/// <summary>
	/// Starts as identity and is not changed here.
	/// </summary>
	public float[] MoonMat = new float[16];

	public SkyboxMatrices()
	{
		Identity = Mat4f.Identity(Identity);
		MoonMat = Mat4f.Identity(MoonMat);
		float[] perspective = Mat4f.Create();

		// A vertical field of view of PI/2 (90 degrees) with aspect 1 makes each face's view cover
		// exactly one cube side. The near plane is 0.1 and the far plane is 1500.
		Mat4f.Perspective(perspective, (float)Math.PI * 0.5f, 1f, 0.1f, 1500);
		CubePerspectiveMtx = perspective;
		float[] modelViewMatrixPosX = Mat4f.Create();
		float[] modelViewMatrixNegX = Mat4f.Create();
		float[] modelViewMatrixPosY = Mat4f.Create();
		float[] modelViewMatrixPosZ = Mat4f.Create();
		float[] modelViewMatrixNegZ = Mat4f.Create();

		// The up vector must not be parallel to the view direction. Side faces use (0,-1,0), and
		// the Y face uses (0,0,1) instead.
		Mat4f.LookAt(modelViewMatrixPosX, new float[] { 0, 0, 0 }, new float[] { 1, 0, 0 }, new float[] { 0, -1, 0 });
		Mat4f.LookAt(modelViewMatrixNegX, new float[] { 0, 0, 0 }, new float[] { -1, 0, 0 }, new float[] { 0, -1, 0 });
		Mat4f.LookAt(modelViewMatrixPosY, new float[] { 0, 0, 0 }, new float[] { 0, 1, 0 }, new float[] { 0, 0, 1 });
		Mat4f.LookAt(modelViewMatrixPosZ, new float[] { 0, 0, 0 }, new float[] { 0, 0, 1 }, new float[] { 0, -1, 0 });
		Mat4f.LookAt(modelViewMatrixNegZ, new float[] { 0, 0, 0 }, new float[] { 0, 0, -1 }, new float[] { 0, -1, 0 });

		ModelView[(int)CubeSides.PosX] = modelViewMatrixPosX;
		ModelView[(int)CubeSides.NegX] = modelViewMatrixNegX;
		ModelView[(int)CubeSides.PosY] = modelViewMatrixPosY;
		ModelView[(int)CubeSides.PosZ] = modelViewMatrixPosZ;
		ModelView[(int)CubeSides.NegZ] = modelViewMatrixNegZ;

		Matrixf boxPosX = new();
		Matrixf boxNegX = new();
		Matrixf boxPosY = new();
		Matrixf boxPosZ = new();
		Matrixf boxNegZ = new();
		// Set then Mul gives perspective times view, which becomes the face's MVP.
		boxPosX.Set(perspective).Mul(modelViewMatrixPosX);
		boxNegX.Set(perspective).Mul(modelViewMatrixNegX);
		boxPosY.Set(perspective).Mul(modelViewMatrixPosY);
		boxPosZ.Set(perspective).Mul(modelViewMatrixPosZ);
		boxNegZ.Set(perspective).Mul(modelViewMatrixNegZ);

		// These are cloned first because the Invert calls below work on the same Matrixf objects
		// that produce the inverses.
		MVP[(int)CubeSides.PosX] = boxPosX.Clone().Values;
		MVP[(int)CubeSides.NegX] = boxNegX.Clone().Values;
		MVP[(int)CubeSides.PosY] = boxPosY.Clone().Values;
		MVP[(int)CubeSides.PosZ] = boxPosZ.Clone().Values;
		MVP[(int)CubeSides.NegZ] = boxNegZ.Clone().Values;

		InvMVP[(int)CubeSides.PosX] = boxPosX.Invert().Values;
		InvMVP[(int)CubeSides.NegX] = boxNegX.Invert().Values;
		InvMVP[(int)CubeSides.PosY] = boxPosY.Invert().Values;
		InvMVP[(int)CubeSides.PosZ] = boxPosZ.Invert().Values;
		InvMVP[(int)CubeSides.NegZ] = boxNegZ.Invert().Values;
	}
}
