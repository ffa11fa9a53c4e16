namespace RenriLia.RenriLia;

/// <summary>
/// Debugging aid the mod system creates at start; it only keeps the mod it tracks.
/// </summary>
public class VariableTracker(RenriLiaModSystem mod)
{
    private readonly RenriLiaModSystem _mod = mod;
}
