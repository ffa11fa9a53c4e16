// Stand-in for the game's RuntimeEnv and OS (Vintagestory.API.Config).
namespace Vintagestory.API.Config;

public enum OS { Windows, Mac, Linux }

public static class RuntimeEnv
{
    // Settable, so a test can take the Mac code paths on any machine.
    public static OS OS = OperatingSystem.IsWindows() ? OS.Windows : OperatingSystem.IsMacOS() ? OS.Mac : OS.Linux;
}
