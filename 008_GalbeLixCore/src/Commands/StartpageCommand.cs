/*
 * Keeps a 0-to-1 integer setting in the shared DraftingSettings, defaulting to 1, and lets the
 * user view or set it at a prompt. TryParseCount accepts ON or OFF in any letter case as well as
 * numbers, and any number must fall in 0..1. A valid reply is stored, and Finish marks the last
 * run, prints the recorded value and requests a redraw. An empty reply only reports, and any other
 * reply prints an error and returns Continue so the prompt stays open. An invalid stored value
 * reads as 1 and is reset to 1 by EnsureDefaults on each report or finish.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class StartpageCommand : CadCommandBase
{
    /// <summary>
    /// The fallback is 1, so a stored value outside 0..1 displays and resets as on rather than off.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "STARTPAGE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"STARTPAGE (trang Start 0=tắt 1=bật, ON/OFF) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text counts as empty and is handled like Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("STARTPAGE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // Only 0 or 1 can reach this point, because TryParseCount returns true only for values in
        // range.
        ctx.Settings.StartpageCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("STARTPAGE: đã hủy.");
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
        ctx.Settings.StartpageLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Writes back the resolved value, so an invalid stored value becomes 1 before it is recorded.
    /// </summary>
    public static CommandResult RunStartpage(CommandContext ctx) =>
        RunStartpage(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunStartpage(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("STARTPAGE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.StartpageCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.StartpageCount))
        {
            settings.StartpageCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.StartpageCount)
            ? settings.StartpageCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var text = input.Trim();
        // Words and the exact digits "1" and "0" are matched before numeric parsing; " on " has
        // already been trimmed, so it yields 1.
        if (text.Equals("ON", StringComparison.OrdinalIgnoreCase) || text == "1")
        {
            count = 1;
            return true;
        }

        if (text.Equals("OFF", StringComparison.OrdinalIgnoreCase) || text == "0")
        {
            count = 0;
            return true;
        }

        // Forms such as "+1" or "01" reach this parse and still yield 1. A number outside 0..1,
        // such as "5", returns false with count left at 5.
        return (int.TryParse(text, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out count) ||
               int.TryParse(text, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.CurrentCulture, out count)) &&
               IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var last = settings.StartpageLastRun ? "true" : "false";
        return $"STARTPAGE hiện tại: count={count}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"STARTPAGE = {ResolveCount(settings)}.";
    }
}
