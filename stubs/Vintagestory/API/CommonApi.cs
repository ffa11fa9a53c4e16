// Stand-in for the game's common API (Vintagestory.API.Common and its neighbours): mods, logging, assets, blocks, the player, the calendar.
using System.Text.Json.Serialization;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API
{
    [JsonConverter(typeof(JsonStringEnumConverter<EnumAppSide>))]
    public enum EnumAppSide { Server, Client, Universal }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public Vec3d XYZ { get; set; } = new();
    }
}

namespace Vintagestory.API.Server
{
    /// <summary>The block ids of one 32x32x32 chunk, as the server sends them; index x + 32*y + 1024*z.</summary>
    public class ChunkData
    {
        public readonly int[] Blocks = new int[32768];
    }
}

namespace Vintagestory.GameContent
{
    public class GameCalendar : Vintagestory.API.Common.IGameCalendar
    {
        /// <summary>Game minutes per real second.</summary>
        public float SpeedOfTime { get; set; } = 60;
    }
}

namespace Vintagestory.API.Common
{
    public abstract class ModSystem
    {
        public Mod Mod { get; internal set; }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public class Mod(ModInfo info, ILogger logger)
    {
        public ModInfo Info => info;
        public ILogger Logger => logger;
        public List<ModSystem> Systems { get; } = [];
    }

    /// <summary>The contents of a mod's modinfo.json.</summary>
    public class ModInfo
    {
        public string Type { get; set; } = "code";
        public string ModID { get; set; }
        public string Name { get; set; }
        public EnumAppSide Side { get; set; } = EnumAppSide.Universal;
        public Dictionary<string, string> Dependencies { get; set; } = [];
    }

    public interface IModLoader
    {
        /// <summary>withInheritance: also systems deriving from T.</summary>
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
        /// <summary>Whether a loaded system has this full type name, ignoring case.</summary>
        bool IsModSystemEnabled(string fullName);
    }

    public enum EnumLogType { VerboseDebug, Debug, Chat, Build, Audit, Event, Notification, Warning, Error = 8, Fatal }

    public delegate void LogEntryDelegate(EnumLogType logType, string message, params object[] args);
    public delegate bool ActionBoolReturn();
    public delegate bool ActionConsumable<T>(T t1);

    public interface ILogger
    {
        event LogEntryDelegate EntryAdded;
        void Log(EnumLogType logType, string message);
        void Notification(string message);
        void Warning(string message);
        void Error(string message);
        void Error(Exception e);
    }

    public interface IGameCalendar
    {
        float SpeedOfTime { get; }
    }

    public class AssetLocation(string domain, string path)
    {
        public string Domain => domain;
        public string Path => path;
        public override string ToString() => Domain + ":" + Path;
    }

    public interface IAsset
    {
        /// <summary>The file name, lower case.</summary>
        string Name { get; }
        string ToText();
    }

    public interface IAssetManager
    {
        /// <summary>The assets under domain/categoryCode/ whose path there starts with pathBegins.</summary>
        List<IAsset> GetManyInCategory(string categoryCode, string pathBegins, string domain);
    }

    public enum EnumDrawType { Empty = 0, Cube = 1, Cross = 2, Transparent = 4, Liquid = 16 }

    public class Block
    {
        public int BlockId;
        public string Code;
        public EnumDrawType DrawType;
        /// <summary>Hides the faces of neighbours that touch it.</summary>
        public bool AllSidesOpaque { get; set; }
    }

    public class EntityPlayer
    {
        public Vec3d CameraPos { get; set; } = new(256, 120, 256);
        /// <summary>Eye position relative to the entity's feet.</summary>
        public Vec3d LocalEyePos { get; set; } = new(0, 1.7, 0);
        public EntityPos Pos { get; set; } = new() { XYZ = new(256, 118.3, 256) };
    }
}
