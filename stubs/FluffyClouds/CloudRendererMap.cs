// Stand-in for FluffyClouds' CloudRendererMap (FluffyClouds): a map of cloud densities per tile around the player, drifting with the wind, ray marched by the "cloudvolumetric" program.
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.Client.NoObf;

namespace FluffyClouds;

/// <summary>Which tiles the map texture holds: the player's tile and how many whole tiles the wind has moved the clouds.</summary>
public record CloudTilesState(int CenterX, int CenterZ, int WindTilesX, int WindTilesZ)
{
    public Vec3i CenterTilePos => new(CenterX, 0, CenterZ);
}

public class CloudRendererMap : IRenderer
{
    /// <summary>Height of the cloud base, in blocks.</summary>
    const double CloudBase = 200;
    /// <summary>Blocks per game second.</summary>
    const float WindSpeedX = 0.3f, WindSpeedZ = 0.1f;

    readonly ICoreClientAPI capi;
    readonly ShaderProgram prog = new() { AssetDomain = "fluffyclouds" };
    readonly MeshRef quad;
    int windTilesX, windTilesZ;

    /// <summary>RGBA32F, one texel per tile; r is the tile's cloud density. A new texture each InitCloudTiles.</summary>
    public int TextureMap { get; private set; }
    public int CloudTileSize => 50;
    public int CloudTileLength { get; private set; }
    /// <summary>Drift within one tile, in blocks; a whole tile of drift moves the tiles instead.</summary>
    public double windOffsetX, windOffsetZ;
    /// <summary>The map's corner (x, z) and the cloud base (y), relative to the player's feet.</summary>
    public Vec3d offset = new();
    public CloudTilesState committedState = new(0, 0, 0, 0);

    public double RenderOrder => 0.35;
    public int RenderRange => 9999;

    public CloudRendererMap(ICoreClientAPI capi)
    {
        this.capi = capi;
        quad = capi.Render.UploadMesh(QuadMeshUtil.GetQuad());
        InitCloudTiles();
        capi.Settings.Int.AddWatcher("viewDistance", OnViewDistanceChanged);
        // The map is brought up to date before the frame and drawn in OIT, so whatever renders in
        // between (OIT below 0.35) sees this frame's map.
        capi.Event.RegisterRenderer(this, EnumRenderStage.Before, "fluffyclouds-map");
        capi.Event.RegisterRenderer(this, EnumRenderStage.OIT, "fluffyclouds");
    }

    void OnViewDistanceChanged(int viewDistance) => InitCloudTiles();

    /// <summary>Sizes the map to the view distance and fills it.</summary>
    public void InitCloudTiles()
    {
        // Clouds reach four view distances each way; the odd length puts the player's tile in the middle.
        CloudTileLength = 2 * (4 * capi.Settings.Int.Get("viewDistance") / CloudTileSize) + 1;
        // The storage is immutable, so a new size needs a new texture.
        if (TextureMap != 0) GL.DeleteTexture(TextureMap);
        TextureMap = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, TextureMap);
        GL.TexStorage2D(TextureTarget2d.Texture2D, 1, SizedInternalFormat.Rgba32f, CloudTileLength, CloudTileLength);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        UploadTiles();
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        EntityPlayer player = ((ClientMain)capi.World).EntityPlayer;
        Vec3d pos = player.Pos.XYZ;
        if (stage == EnumRenderStage.Before)
        {
            CloudTick(dt);
            var state = new CloudTilesState((int)Math.Floor(pos.X / CloudTileSize), (int)Math.Floor(pos.Z / CloudTileSize), windTilesX, windTilesZ);
            if (state != committedState)
            {
                committedState = state;
                UploadTiles();
            }
            int half = CloudTileLength / 2;
            offset.X = (state.CenterX - half) * CloudTileSize + windOffsetX - pos.X;
            offset.Y = CloudBase - pos.Y;
            offset.Z = (state.CenterZ - half) * CloudTileSize + windOffsetZ - pos.Z;
            return;
        }

        // Loaded on the first draw, once every mod has started and may hook the game's shader loading.
        if (prog.ProgramId == 0)
        {
            capi.Shader.RegisterFileShaderProgram("cloudvolumetric", prog);
            prog.Compile();
        }
        float[] invMvp = Mat4f.Mul(new float[16], capi.Render.CurrentProjectionMatrix, capi.Render.CameraMatrixOriginf);
        Mat4f.Invert(invMvp, invMvp);
        prog.Use();
        IShaderProgram program = prog;
        program.UniformMatrix("invMvpMatrix", invMvp);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, TextureMap);
        prog.Uniform("cloudMap", 0);
        // The shader wants the eye seen from the map's corner and the cloud base.
        prog.Uniform("cloudOffset", new Vec3f((float)-offset.X, (float)(player.LocalEyePos.Y - offset.Y), (float)-offset.Z));
        prog.Uniform("cloudTileSize", (float)CloudTileSize);
        capi.Render.RenderMesh(quad);
        prog.Stop();
    }

    /// <summary>Moves the clouds with the wind by dt real seconds.</summary>
    public void CloudTick(float dt)
    {
        dt *= capi.World.Calendar.SpeedOfTime;
        windOffsetX += WindSpeedX * dt;
        windOffsetZ += WindSpeedZ * dt;
        if (windOffsetX >= CloudTileSize)
        {
            windOffsetX -= CloudTileSize;
            windTilesX++;
        }
        if (windOffsetZ >= CloudTileSize)
        {
            windOffsetZ -= CloudTileSize;
            windTilesZ++;
        }
    }

    void UploadTiles()
    {
        int length = CloudTileLength, half = length / 2;
        var texels = new float[length * length * 4];
        for (int z = 0; z < length; z++)
            for (int x = 0; x < length; x++)
                texels[(z * length + x) * 4] = Density(committedState.CenterX - half + x - committedState.WindTilesX, committedState.CenterZ - half + z - committedState.WindTilesZ);
        using var pinned = new GCHandleProvider(texels);
        GL.BindTexture(TextureTarget.Texture2D, TextureMap);
        GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, length, length, PixelFormat.Rgba, PixelType.Float, pinned.Pointer);
    }

    /// <summary>The density of the clouds' own tile (x, z): a hash, so the same tile always gets the same cloud; about 40% of the tiles carry one.</summary>
    static float Density(int x, int z)
    {
        uint h = (uint)(x * 73856093 ^ z * 19349663);
        h = (h ^ (h >> 13)) * 1274126177;
        float n = (h >> 8) / 16777216f;
        return n < 0.6f ? 0 : (n - 0.6f) / 0.4f;
    }

    public void Dispose()
    {
        capi.Event.UnregisterRenderer(this, EnumRenderStage.Before);
        capi.Event.UnregisterRenderer(this, EnumRenderStage.OIT);
        capi.Settings.Int.RemoveWatcher("viewDistance", OnViewDistanceChanged);
        capi.Render.DeleteMesh(quad);
        prog.Dispose();
        GL.DeleteTexture(TextureMap);
    }
}
