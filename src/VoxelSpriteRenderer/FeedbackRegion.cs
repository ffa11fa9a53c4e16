namespace RenriLia.VoxelSpriteRenderer;

/// <summary>
/// One effect's part of the feedback buffer: a uint per chunk pool slot, starting Offset bytes in,
/// where the culling pass writes the level of detail the effect wants (1-5, 0 for none). Pending
/// from the dispatch that wrote it until the manager has read it back behind Fence.
/// </summary>
internal class FeedbackRegion(int registryIndex, int offset)
{
    public int RegistryIndex { get; } = registryIndex;
    public int Offset { get; } = offset;
    public bool Pending { get; set; }
    public IntPtr Fence { get; set; }
}
