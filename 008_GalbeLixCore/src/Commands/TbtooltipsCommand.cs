/*
 * Reads or sets a 0–1 toolbar tooltip value kept in DraftingSettings. Enter or blank input reports
 * the stored value. A valid number is written to TbtooltipsCount, and Finish then sets
 * TbtooltipsLastRun and redraws. An out-of-range stored value is read as the default 1 by
 * ResolveCount and overwritten with 1 by EnsureDefaults.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TBTOOLTIPS: bật/tắt tooltip thanh công cụ (0–1) —
/// tương tự AutoCAD <c>TBTOOLTIPS</c>.
/// </summary>
public sealed class TbtooltipsCommand : CadCommandBase
{
    public override string Name => "TBTOOLTIPS";

    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        // The prompt shows the effective value, which is 1 when the stored one lies outside 0..1.
        Prompt = $"TBTOOLTIPS (tooltip thanh công cụ 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Empty input keeps the current value and only reports it.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("TBTOOLTIPS: tooltip thanh công cụ phải là số nguyên từ 0 đến 1.");
            // Bad input keeps the prompt open so the user can type again.
            return CommandResult.Continue;
        }

        ctx.Settings.TbtooltipsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TBTOOLTIPS: đã hủy.");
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
        // Records that a value has been set; FormatStatus shows this flag as lastRun.
        ctx.Settings.TbtooltipsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunTbtooltips(CommandContext ctx)
    {
        return RunTbtooltips(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunTbtooltips(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TBTOOLTIPS: tooltip thanh công cụ phải là số nguyên từ 0 đến 1.");
            // An invalid count returns Continue and leaves settings untouched.
            return CommandResult.Continue;
        }

        ctx.Settings.TbtooltipsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Unlike ResolveCount, this writes the default back into settings, so a stored 5 becomes
        // 1.
        if (!IsValidCount(settings.TbtooltipsCount))
            settings.TbtooltipsCount = DefaultCount;
    }

    /// <summary>Giá trị hiệu lực 0..1 (mặc định 1 nếu chưa đặt).</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.TbtooltipsCount)
            ? settings.TbtooltipsCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant parsing is tried first, then the current culture. "+1" succeeds, while "2"
        // parses to 2 but the method returns false because 2 is outside 0..1.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
        {
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"TBTOOLTIPS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.TbtooltipsLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"TBTOOLTIPS = {ResolveCount(settings)}.";
    }
}
