/*
 * Reads or sets DraftingSettings.FiletabCount as 0 or 1, falling back to 1 whenever the stored
 * value is outside that range. Typed input flows from OnText through TryParseCount to the setting
 * and then Finish, which repairs the value, sets FiletabLastRun, prints the result and redraws. An
 * empty entry only reports through ReportCurrent. The static RunFiletab overloads reuse the same
 * check and Finish step for callers outside the prompt.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FILETAB: bật/tắt hàng tab tệp (0=off, 1=on).
/// </summary>
public sealed class FiletabCommand : CadCommandBase
{
    /// <summary>
    /// This is the default, not the minimum: any stored value other than 0 or 1 is treated as 1
    /// and, by EnsureDefaults, rewritten as 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "FILETAB";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"FILETAB (tab tệp 0–1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var value = (text ?? "").Trim();
        if (string.IsNullOrEmpty(value))
            return OnEnter(ctx);
        if (!TryParseCount(value, out var count))
        {
            ctx.Msg("FILETAB: tab tệp phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FiletabCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FILETAB: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting can change settings: a stored -4 is rewritten to 1 here before the status line
        // is built.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.FiletabLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Passes the resolved value back in, so this path re-applies the current choice and still
    /// marks FiletabLastRun and redraws.
    /// </summary>
    public static CommandResult RunFiletab(CommandContext ctx) =>
        RunFiletab(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunFiletab(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("FILETAB: tab tệp phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FiletabCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.FiletabCount))
            settings.FiletabCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.FiletabCount) ? settings.FiletabCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var value = input.Trim();
        // If the invariant parse fails, the current-culture attempt overwrites the out value;
        // input such as "99999999999" overflows both and returns false.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        // Parsing alone is not enough: "2" is a valid integer but fails here, giving false with
        // count left at 2.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"FILETAB hiện tại: count={ResolveCount(settings)}, lastRun={(settings.FiletabLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"FILETAB = {ResolveCount(settings)} (FILETABDISPLAY dùng).";
}
