// Stand-in for the game's ColorUtil (Vintagestory.API.MathTools): only the light-level lookup holder the chunk tesselator takes.
namespace Vintagestory.API.MathTools;

public static class ColorUtil
{
    public class LightUtil(float[] blockLightLevels, float[] sunLightLevels, int[] hueLevels, int[] satLevels)
    {
        public float[] BlockLightLevels = blockLightLevels, SunLightLevels = sunLightLevels;
        public int[] HueLevels = hueLevels, SatLevels = satLevels;
    }
}
