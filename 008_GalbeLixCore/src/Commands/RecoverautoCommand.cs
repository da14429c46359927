using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command RECOVERAUTO ((0=Tắt, 1=Hỏi, 2=Tự động) Bật/Tắt Autoread Recovery (CAD-compat)), CAD-compatible với .NET 8.
/// Behavior giống FILEDIA/CMDECHO/MENUBAR: storage drawing-local DraftingSettings.* + status report + prompt cycle.
/// </summary>
public sealed class RecoverautoCommand : CadCommandBase
{
    /// <summary>
    /// Values are 0..2 in drawing-local settings; invalid stored values fall back to DefaultCount
    /// (1).
    /// </summary>
    public override string Name => "RECOVERAUTO";

    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads, so an invalid stored value is shown as 1 but not rewritten
        // here.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"RECOVERAUTO (tự động khôi phục bản vẽ 0=tắt 1=hỏi 2=tự động) <{current}>:";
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
            ctx.Msg("RECOVERAUTO: chế độ tự động khôi phục phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        // Parse already limited count to 0..2, so Finish keeps it.
        ctx.Settings.RecoverautoCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RECOVERAUTO: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report current settings (dùng cho test + recoverauto-only probe).</summary>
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
        // LastRun is set on every successful apply, even if nothing changed.
        ctx.Settings.RecoverautoLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Apply RecoverautoCount từ CommandContext (alt path khi command được wire từ App.cs mà không có prompt step).</summary>
    public static CommandResult RunRecoverauto(CommandContext ctx) => RunRecoverauto(ResolveCount(ctx.Settings), ctx);

    /// <summary>Apply a known count top-level (dùng cho test + programmatic invocation).</summary>
    public static CommandResult RunRecoverauto(int count, CommandContext ctx)
    {
        // Invalid counts leave settings unchanged and return Continue.
        if (!IsValidCount(count))
        {
            ctx.Msg("RECOVERAUTO: chế độ tự động khôi phục phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        ctx.Settings.RecoverautoCount = count;
        return Finish(ctx);
    }

    /// <summary>Ensure default value if current out of range.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RecoverautoCount))
            settings.RecoverautoCount = DefaultCount;
    }

    /// <summary>Resolve current count (clamped on read).</summary>
    public static int ResolveCount(DraftingSettings settings) => IsValidCount(settings.RecoverautoCount)
        ? settings.RecoverautoCount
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
        => $"RECOVERAUTO hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RecoverautoLastRun ? "true" : "false")}";

    /// <summary>Format recorded value (used post-Finish).</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"RECOVERAUTO = {ResolveCount(settings)}.";
}
