/*
 * Keeps an integer from 0 to 2 in DraftingSettings.RefpathtypeCount. Typed input is parsed,
 * range-checked and saved through Finish, which sets RefpathtypeLastRun, while Enter or blank
 * input only reports. An out-of-range stored value reads as the default 2 and is overwritten with
 * it whenever EnsureDefaults runs.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// REFPATHTYPE — kiểu đường dẫn xref 0-2, lưu trong settings.
/// </summary>
public sealed class RefpathtypeCommand : CadCommandBase
{
    /// <summary>
    /// The default equals the maximum, 2.
    /// </summary>
    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 2;
    public override string Name => "REFPATHTYPE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"REFPATHTYPE (kiểu đường dẫn xref 0-2: 0=không 1=tương đối 2=đầy đủ) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmedText = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmedText))
        {
            return OnEnter(ctx);
        }

        // Non-numbers such as "x" and out-of-range numbers such as "3" get the same message, and
        // the prompt stays open.
        if (!TryParseCount(trimmedText, out var count))
        {
            ctx.Msg("REFPATHTYPE: kiểu đường dẫn xref phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.RefpathtypeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("REFPATHTYPE: đã hủy.");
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
        ctx.Settings.RefpathtypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-saves the resolved value, so a stored 5 is rewritten as 2 and LastRun is set to true.
    /// </summary>
    public static CommandResult RunRefpathtype(CommandContext ctx) =>
        RunRefpathtype(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunRefpathtype(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("REFPATHTYPE: kiểu đường dẫn xref phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.RefpathtypeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RefpathtypeCount))
        {
            settings.RefpathtypeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.RefpathtypeCount) ? settings.RefpathtypeCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Invariant parsing is tried first, then the current culture, whose sign symbols may
        // differ. A number that parses but lies outside 0..2 still returns false, and count keeps
        // that parsed number.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
        {
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// The bounds are inclusive: 0, 1 and 2 pass, while -1 and 3 fail.
    /// </summary>
    public static bool IsValidCount(int count) =>
        count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"REFPATHTYPE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RefpathtypeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"REFPATHTYPE = {ResolveCount(settings)}.";
}
