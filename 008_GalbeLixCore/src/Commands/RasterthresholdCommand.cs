using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command RASTERTHRESHOLD (ngưỡng megapixel raster 0..100).
/// Storage drawing-local DraftingSettings.RasterthresholdCount + status report + prompt cycle.
/// </summary>
public sealed class RasterthresholdCommand : CadCommandBase
{
    /// <summary>
    /// Stored value is kept in drawing-local settings; out-of-range values are replaced by
    /// DefaultCount (20) on report or finish.
    /// </summary>
    public override string Name => "RASTERTHRESHOLD";

    public const int DefaultCount = 20;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads, so an invalid stored value is shown as 20 here but still stored
        // until EnsureDefaults runs.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"RASTERTHRESHOLD (ngưỡng megapixel raster 0–100) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty, which reports the current value and completes.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("RASTERTHRESHOLD: ngưỡng megapixel raster phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }
        // TryParseCount already limited count to 0..100, so Finish's EnsureDefaults does not alter
        // it.
        ctx.Settings.RasterthresholdCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RASTERTHRESHOLD: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report current settings (dùng cho test + readonly probe).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also writes the default back when the stored value is out of range, so a read
        // can change settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Finalize: record last-run marker + status message (dùng cho test).</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set on every successful apply, even when the count is unchanged.
        ctx.Settings.RasterthresholdLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Apply RasterthresholdCount từ CommandContext (alt path khi command được wire từ App.cs mà không có prompt step).</summary>
    public static CommandResult RunRasterthreshold(CommandContext ctx) => RunRasterthreshold(ResolveCount(ctx.Settings), ctx);

    /// <summary>Apply a known count top-level (dùng cho test + programmatic invocation).</summary>
    public static CommandResult RunRasterthreshold(int count, CommandContext ctx)
    {
        // Invalid counts leave settings untouched and return Continue so a prompt can be retried.
        if (!IsValidCount(count))
        {
            ctx.Msg("RASTERTHRESHOLD: ngưỡng megapixel raster phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }
        ctx.Settings.RasterthresholdCount = count;
        return Finish(ctx);
    }

    /// <summary>Ensure default value if current out of range.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RasterthresholdCount))
            settings.RasterthresholdCount = DefaultCount;
    }

    /// <summary>Resolve current count (clamped on read).</summary>
    public static int ResolveCount(DraftingSettings settings) => IsValidCount(settings.RasterthresholdCount)
        ? settings.RasterthresholdCount
        : DefaultCount;

    /// <summary>Parse input string → integer count, validate 0..100.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        // Invariant culture is tried first; current culture is only a fallback, e.g. for a
        // locale-specific sign. Overflowing numbers fail both parses.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        // A parsed number outside 0..100 still returns false, though count then holds that number.
        return IsValidCount(count);
    }

    /// <summary>Validate count range (0..100).</summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Format status string (used for command messages + tests).</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"RASTERTHRESHOLD hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RasterthresholdLastRun ? "true" : "false")}";

    /// <summary>Format recorded value (used post-Finish).</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"RASTERTHRESHOLD = {ResolveCount(settings)}.";
}
