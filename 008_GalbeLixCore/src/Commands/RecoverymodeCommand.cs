using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command RECOVERYMODE ((0=Tắt, 1=Bật, 2=Tự hỏi) Chế độ phục hồi khi mở file lỗi (CAD-compat)), CAD-compatible với .NET 8.
/// Behavior giống FILEDIA/CMDECHO/MENUBAR: storage drawing-local DraftingSettings.* + status report + prompt cycle.
/// Note: storage drawing-local DraftingSettings (không persist AppSettings.json); không disk I/O kích hoạt khi load/save.
/// </summary>
public sealed class RecoverymodeCommand : CadCommandBase
{
    /// <summary>
    /// Values are 0..2 in drawing-local settings; invalid stored values fall back to DefaultCount
    /// (2).
    /// </summary>
    public override string Name => "RECOVERYMODE";

    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value; the stored value is rewritten only by
        // EnsureDefaults.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"RECOVERYMODE (chế độ phục hồi 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank input reports the current value and completes.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("RECOVERYMODE: chế độ phục hồi phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        // Parse already limited count to 0..2, so Finish keeps it.
        ctx.Settings.RecoverymodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RECOVERYMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report current settings (dùng cho test + recoverymode-only probe).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting writes the default back if the stored value is invalid.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Finalize: record last-run marker + status message (dùng cho test).</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set even when the value is unchanged.
        ctx.Settings.RecoverymodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Apply RecoverymodeCount từ CommandContext (alt path khi command được wire từ App.cs mà không có prompt step).</summary>
    public static CommandResult RunRecoverymode(CommandContext ctx) => RunRecoverymode(ResolveCount(ctx.Settings), ctx);

    /// <summary>Apply a known count top-level (dùng cho test + programmatic invocation).</summary>
    public static CommandResult RunRecoverymode(int count, CommandContext ctx)
    {
        // Invalid counts leave settings unchanged and return Continue.
        if (!IsValidCount(count))
        {
            ctx.Msg("RECOVERYMODE: chế độ phục hồi phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        ctx.Settings.RecoverymodeCount = count;
        return Finish(ctx);
    }

    /// <summary>Ensure default value if current out of range.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RecoverymodeCount))
            settings.RecoverymodeCount = DefaultCount;
    }

    /// <summary>Resolve current count (clamped on read).</summary>
    public static int ResolveCount(DraftingSettings settings) => IsValidCount(settings.RecoverymodeCount)
        ? settings.RecoverymodeCount
        : DefaultCount;

    /// <summary>Parse input string → integer count (CAD-compat). Accept: 0/1/2.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        // Invariant culture first, current culture as fallback; overflow fails both.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        // Numbers outside 0..2 return false though count holds the parsed value.
        return IsValidCount(count);
    }

    /// <summary>Validate count range 0..2.</summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Format status string (used for command messages + tests).</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"RECOVERYMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RecoverymodeLastRun ? "true" : "false")}";

    /// <summary>Format recorded value (used post-Finish).</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"RECOVERYMODE = {ResolveCount(settings)}.";
}
