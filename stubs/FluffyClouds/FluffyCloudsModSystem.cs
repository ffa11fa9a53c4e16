// Stand-in for the FluffyClouds mod's mod system (FluffyClouds): holds the client's cloud map renderer.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace FluffyClouds;

public class FluffyCloudsModSystem : ModSystem
{
    private CloudRendererMap map;

    public override void StartClientSide(ICoreClientAPI api) => map = new CloudRendererMap(api);

    public override void Dispose() => map?.Dispose();
}
