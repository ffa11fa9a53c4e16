namespace RenriLia.VoxelSpriteRenderer;

/// <summary>
/// Process ids of the chunk processors' work items: an item meeting a running one of the same
/// chunk is dropped when their ids match and waits for it otherwise.
/// </summary>
internal static class VSRProcess
{
    public enum BaseProcessType { IntakeSkipped, IntakeFull, VisibilityProcessing, RenderingUpdate, Unloading }
}
