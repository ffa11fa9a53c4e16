// Stand-in for the game's platform layer (Vintagestory.Client.NoObf, Vintagestory.Client, Vintagestory.Common): window framebuffers, assets on disk, the log.
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Common;

namespace Vintagestory.Common
{
    /// <summary>Reads assets from folders laid out as domain/path.</summary>
    public class AssetManager : IAssetManager
    {
        /// <summary>Folders holding domain folders; later ones win.</summary>
        internal readonly List<string> Origins = [];

        public IAsset TryGet_BaseAssets(AssetLocation location)
        {
            for (int i = Origins.Count - 1; i >= 0; i--)
            {
                string file = Path.Combine(Origins[i], location.Domain, location.Path);
                if (File.Exists(file)) return new Asset(file);
            }
            return null;
        }

        public List<IAsset> GetManyInCategory(string categoryCode, string pathBegins, string domain)
        {
            Dictionary<string, IAsset> found = [];
            foreach (string origin in Origins)
            {
                string folder = Path.Combine(origin, domain, categoryCode);
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    string path = Path.GetRelativePath(folder, file).Replace('\\', '/');
                    if (path.StartsWith(pathBegins, StringComparison.Ordinal)) found[path] = new Asset(file);
                }
            }
            return [.. found.Values];
        }
    }

    class Asset(string file) : IAsset
    {
        public string Name => Path.GetFileName(file).ToLowerInvariant();
        public string ToText() => File.ReadAllText(file);
    }

    /// <summary>The client log: keeps every entry; printing is up to whoever reads Entries.</summary>
    public class GameLogger : ILogger
    {
        public event LogEntryDelegate EntryAdded;
        /// <summary>Lock it to read while processors may log.</summary>
        public List<(EnumLogType Type, string Message)> Entries { get; } = [];

        public void Log(EnumLogType logType, string message)
        {
            lock (Entries) Entries.Add((logType, message));
            EntryAdded?.Invoke(logType, message);
        }

        public void Notification(string message) => Log(EnumLogType.Notification, message);
        public void Warning(string message) => Log(EnumLogType.Warning, message);
        public void Error(string message) => Log(EnumLogType.Error, message);
        public void Error(Exception e) => Log(EnumLogType.Error, e.ToString());
    }
}

namespace Vintagestory.Client
{
    public static class ScreenManager
    {
        public static Vintagestory.Client.NoObf.ClientPlatformAbstract Platform { get; set; }
    }
}

namespace Vintagestory.Client.NoObf
{
    public abstract class ClientPlatformAbstract(AssetManager assetManager, ILogger logger)
    {
        public bool GlDebugMode { get; set; }
        public AssetManager AssetManager => assetManager;
        public ILogger Logger => logger;
        public abstract string GetGLShaderVersionString();
    }

    public class ClientPlatformWindows(AssetManager assetManager, ILogger logger) : ClientPlatformAbstract(assetManager, logger)
    {
        public int WindowWidth { get; set; } = 1280;
        public int WindowHeight { get; set; } = 720;
        /// <summary>Indexed by EnumFrameBuffer, each the size of the window.</summary>
        public List<FrameBufferRef> FrameBuffers { get; } = [];

        /// <summary>The context's shading language version, as the driver words it.</summary>
        public string GLShaderVersion { get; set; } = "4.60 stand-in";
        /// <summary>
        /// Returns whatever GLShaderVersion was set to, unlike the game, which takes the version
        /// string from the current GL context.
        /// </summary>
        public override string GetGLShaderVersionString() => GLShaderVersion;

        public void RebuildFrameBuffers()
        {
            foreach (FrameBufferRef frameBuffer in FrameBuffers) DisposeFrameBuffer(frameBuffer);
            FrameBuffers.Clear();
            foreach (EnumFrameBuffer _ in Enum.GetValues<EnumFrameBuffer>()) FrameBuffers.Add(CreateFrameBuffer(WindowWidth, WindowHeight));
        }

        static FrameBufferRef CreateFrameBuffer(int width, int height)
        {
            // Colour and glow, as the game's shaders write them at locations 0 and 1.
            var frameBuffer = new FrameBufferRef { FboId = GL.GenFramebuffer(), Width = width, Height = height, ColorTextureIds = [GL.GenTexture(), GL.GenTexture()], DepthTextureId = GL.GenTexture() };
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, frameBuffer.FboId);
            for (int i = 0; i < 2; i++)
            {
                GL.BindTexture(TextureTarget.Texture2D, frameBuffer.ColorTextureIds[i]);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba16f, width, height, 0, PixelFormat.Rgba, PixelType.Float, IntPtr.Zero);
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0 + i, TextureTarget.Texture2D, frameBuffer.ColorTextureIds[i], 0);
            }
            GL.BindTexture(TextureTarget.Texture2D, frameBuffer.DepthTextureId);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.DepthComponent24, width, height, 0, PixelFormat.DepthComponent, PixelType.Float, IntPtr.Zero);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, TextureTarget.Texture2D, frameBuffer.DepthTextureId, 0);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            return frameBuffer;
        }

        public void DisposeFrameBuffer(FrameBufferRef frameBuffer, bool disposeTextures = true)
        {
            GL.DeleteFramebuffer(frameBuffer.FboId);
            if (!disposeTextures) return;
            foreach (int texture in frameBuffer.ColorTextureIds) GL.DeleteTexture(texture);
            GL.DeleteTexture(frameBuffer.DepthTextureId);
        }
    }
}
