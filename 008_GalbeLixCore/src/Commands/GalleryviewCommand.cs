/*
 * Keeps a 0-or-1 integer in DraftingSettings.GalleryviewCount and echoes it. Text input passes
 * through TryParseCount, which both parses and range-checks, and is stored before Finish runs.
 * Finish calls EnsureDefaults, sets GalleryviewLastRun, prints the recorded value and triggers a
 * redraw. Enter or blank text only reports. Out-of-range stored values read as DefaultCount, 1,
 * and are replaced by it whenever EnsureDefaults runs.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// GALLERYVIEW — gallery view mode (0 = no, 1 = yes).
/// Stores <see cref="DraftingSettings.GalleryviewCount"/> (default 1).
/// Persist + echo only.
/// </summary>
public sealed class GalleryviewCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "GALLERYVIEW";

    public override void Start(CommandContext ctx)
    {
        // Displayed through ResolveCount, so an invalid stored value appears as the default 1.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"GALLERYVIEW (chế độ gallery view 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is handled as blank and leads to a report, not an exception.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);
        // On failure the stored count is unchanged and Continue keeps the prompt active for
        // another try.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GALLERYVIEW: chế độ gallery view phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.GalleryviewCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GALLERYVIEW: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Marks that the command completed a store; ReportCurrent never sets it.
        ctx.Settings.GalleryviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunGalleryview(CommandContext ctx) =>
        RunGalleryview(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunGalleryview(int count, CommandContext ctx)
    {
        // An explicit count gets the same range rule as typed text; 2 is refused and nothing is
        // written.
        if (!IsValidCount(count))
        {
            ctx.Msg("GALLERYVIEW: chế độ gallery view phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.GalleryviewCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GalleryviewCount))
            settings.GalleryviewCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.GalleryviewCount)
            ? settings.GalleryviewCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // A trimmed "1" parses to 1 and passes. "-1" parses as a negative integer but fails the
        // range check, and "yes" fails both parses.
        if (!int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    /// <summary>
    /// Inclusive limits from MinCount and MaxCount, so only 0 and 1 pass.
    /// </summary>
    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Status text always shows the resolved count together with the last-run flag.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"GALLERYVIEW hiện tại: count={ResolveCount(settings)}, " +
        $"lastRun={(settings.GalleryviewLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"GALLERYVIEW = {ResolveCount(settings)}.";
}
