namespace GalbeLix.Core.Drafting;

/// <summary>
/// Entity preview display settings.
///
/// The setting is "Transparency", but the alpha applies *opacity* (= 100 − percent).
/// </summary>
public static class PreviewDisplay
{
    /// <summary>
    /// Preview-while-creating alpha: opacity = 100 − transparency%, mapped 25..255.
    /// Capped at 25 so previews are never fully invisible.
    /// </summary>
    public static byte Alpha(DraftingSettings settings)
    {
        int t = Math.Clamp(settings.PreviewcreationtransparencyCount, 0, 100);
        // Math.Round rounds halves to even, so 50% gives 127.5, which becomes 128. Any value from
        // 91% up gives 23 or less, which is lifted to 25.
        return (byte)Math.Clamp((int)Math.Round(255 * (100 - t) / 100.0), 25, 255);
    }
}
