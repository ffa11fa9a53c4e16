// Stand-in for the game's GCHandleProvider (Vintagestory.API.Util): pins an object so native code can read it through Pointer.
using System.Runtime.InteropServices;

namespace Vintagestory.API.Util;

public class GCHandleProvider(object target) : IDisposable
{
    readonly GCHandle _handle = GCHandle.Alloc(target, GCHandleType.Pinned);

    /// <summary>Address of the first element of an array, or of the data of a boxed struct.</summary>
    public IntPtr Pointer => _handle.AddrOfPinnedObject();

    public void Dispose() => _handle.Free();
}
