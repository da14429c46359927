using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command READONLY ((0=Ghi được, 1=Chỉ đọc) Chế độ ghi bản vẽ (CAD-compat)), CAD-compatible với .NET 8.
/// Behavior giống FILEDIA/CMDECHO/MENUBAR: storage drawing-local DraftingSettings.ReadonlyCount + status report + prompt cycle.
/// Note: Không thay đổi file permission thực, không lock file, không đổi document/geometry/DXF.
/// </summary>
public sealed class ReadonlyCommand : CadCommandBase
{
    /// <summary>
    /// Only the drawing-local setting changes; file permissions and the document are not touched.
    /// </summary>
    public override string Name => "READONLY";

    /// <summary>
    /// Default is 0 (writable), used whenever the stored value is outside 0..1.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value; an invalid stored value is not rewritten until
        // EnsureDefaults runs.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"READONLY (chỉ đọc 0=ghi được 1=chỉ đọc, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank input falls through to OnEnter, which reports and completes.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("READONLY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        // TryParseCount already guaranteed 0 or 1, so Finish keeps this value.
        ctx.Settings.ReadonlyCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("READONLY: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report current settings (dùng cho test + readonly-only probe).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting writes DefaultCount back if the stored value is invalid, so it may change
        // settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Finalize: record last-run marker + status message (dùng cho test).</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set even when the stored value did not change.
        ctx.Settings.ReadonlyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Apply ReadonlyCount từ CommandContext (alt path khi command được wire từ App.cs mà không có prompt step).</summary>
    public static CommandResult RunReadonly(CommandContext ctx) => RunReadonly(ResolveCount(ctx.Settings), ctx);

    /// <summary>Apply a known count top-level (dùng cho test + programmatic invocation).</summary>
    public static CommandResult RunReadonly(int count, CommandContext ctx)
    {
        // Out-of-range counts leave settings unchanged and return Continue.
        if (!IsValidCount(count))
        {
            ctx.Msg("READONLY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.ReadonlyCount = count;
        return Finish(ctx);
    }

    /// <summary>Ensure default value if current out of range.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ReadonlyCount))
            settings.ReadonlyCount = DefaultCount;
    }

    /// <summary>Resolve current count (clamped on read).</summary>
    public static int ResolveCount(DraftingSettings settings) => IsValidCount(settings.ReadonlyCount)
        ? settings.ReadonlyCount
        : DefaultCount;

    /// <summary>Parse input string → integer count (CAD-compat). Accept: 0/1, ON/OFF.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        // ON/OFF match ignoring case; exact "1"/"0" are handled here before numeric parsing.
        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
        {
            count = 1;
            return true;
        }
        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
        {
            count = 0;
            return true;
        }
        // Fall back to numeric parse (0/1 only).
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        // A number outside 0..1 returns false though count holds the parsed value.
        return IsValidCount(count);
    }

    /// <summary>Validate count range 0..1.</summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Format status string (used for command messages + tests).</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"READONLY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ReadonlyLastRun ? "true" : "false")}";

    /// <summary>Format recorded value (used post-Finish).</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"READONLY = {ResolveCount(settings)}.";
}
