/*
 * Reads and sets the plot style mode, stored as 0 or 1 in the drafting settings, with 1 as the
 * default. Start prompts with the resolved value, Enter only reports it, and a typed integer is
 * validated, stored and passed to Finish, which marks lastRun, reports and redraws. ResolveCount
 * hides an invalid stored value behind the default, and EnsureDefaults, run by both ReportCurrent
 * and Finish, writes the default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands;

/// <summary>PSTYLEMODE typed command: chế độ plot style màu/đặt tên (số nguyên 0–1).</summary>
public sealed class PstylemodeCommand : CadCommandBase
{
    /// <summary>
    /// With a range of 0 to 1, any stored value other than 0 resolves to 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PSTYLEMODE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"PSTYLEMODE (chế độ plot style màu/đặt tên {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg($"PSTYLEMODE: chế độ plot style màu/đặt tên phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.PstylemodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PSTYLEMODE: đã hủy.");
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
        ctx.Settings.PstylemodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Running without a value re-stores the resolved setting, so a stored 5 becomes 1 and lastRun
    /// is set.
    /// </summary>
    public static CommandResult RunPstylemode(CommandContext ctx) =>
        RunPstylemode(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Out-of-range values are rejected with the range message and leave the setting unchanged.
    /// </summary>
    public static CommandResult RunPstylemode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"PSTYLEMODE: chế độ plot style màu/đặt tên phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.PstylemodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PstylemodeCount))
            settings.PstylemodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.PstylemodeCount) ? settings.PstylemodeCount : DefaultCount;

    /// <summary>
    /// Invariant culture is tried before the current culture; "2" or "-1" parse but fail the range
    /// check, while "1.0" fails to parse.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();

        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // On false, count may still hold the parsed number, so only the return value says whether
        // it can be stored.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"PSTYLEMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PstylemodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"PSTYLEMODE = {ResolveCount(settings)}.";
}
