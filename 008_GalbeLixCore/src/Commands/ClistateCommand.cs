/*
 * Holds the CLISTATE value, an integer that must be 0 or 1, in DraftingSettings.ClistateCount and
 * lets the user view or set it at the command line. Start shows the resolved value as the prompt
 * default and prints the status. OnText stores a valid typed number and ends through Finish, while
 * blank input or Enter only reports. RunClistate applies a value directly with the same range
 * check. Finish repairs an invalid stored value to DefaultCount before it marks ClistateLastRun,
 * prints the result and redraws.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLISTATE — command-line window open 0–1 (GALBELIX_COMMAND_MAP row 2449).
/// Distinct modeled; pairs with COMMANDLINEDISPLAY.
/// </summary>
public sealed class ClistateCommand : CadCommandBase
{
    public override string Name => "CLISTATE";

    /// <summary>
    /// Fallback when ClistateCount lies outside MinCount..MaxCount; a stored -3 reads as 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"CLISTATE (trạng thái dòng lệnh 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        // Parse failures and out-of-range numbers, such as "x" or "2", both land here. The setting
        // stays as it was and the prompt remains open.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("CLISTATE: trạng thái dòng lệnh phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClistateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLISTATE: đã hủy.");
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
        // The repair happens before the message, so FormatRecorded prints the same value that
        // settings now hold.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ClistateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunClistate(CommandContext ctx) =>
        RunClistate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunClistate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CLISTATE: trạng thái dòng lệnh phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClistateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ClistateCount))
            settings.ClistateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ClistateCount))
            return DefaultCount;
        return settings.ClistateCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Only plain integers are accepted here, with no ON/OFF words; invariant culture is tried
        // before the current culture.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"CLISTATE hiện tại: count={count}, lastRun={(settings.ClistateLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // The confirmation also names COMMANDLINEDISPLAY; nothing in this class reads or writes
        // that command.
        return $"CLISTATE = {count} (COMMANDLINEDISPLAY dùng).";
    }
}
