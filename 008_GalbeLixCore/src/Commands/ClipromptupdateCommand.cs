/*
 * Keeps the CLIPROMPTUPDATE setting, an integer in DraftingSettings.ClipromptupdateCount that is
 * valid only as 0 or 1, and lets the user read or change it from the command line. Start shows the
 * current value as the prompt default. OnText parses typed input and stores it, while Enter or
 * blank input only reports the value. The interactive path and the static RunClipromptupdate
 * overloads both end in Finish, which repairs an out-of-range stored value, sets
 * ClipromptupdateLastRun and redraws. ResolveCount reads with a fallback to DefaultCount, whereas
 * EnsureDefaults writes that fallback back into settings.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>CLIPROMPTUPDATE — count prompt update 0–1 (GALBELIX_COMMAND_MAP row 2451).</summary>
public sealed class ClipromptupdateCommand : CadCommandBase
{
    public override string Name => "CLIPROMPTUPDATE";

    /// <summary>
    /// Used whenever the stored count falls outside MinCount..MaxCount; for example, a stored 5
    /// resolves to 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"CLIPROMPTUPDATE (CLI prompt update 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, so blank input takes the same report-only path as Enter and leaves
        // the setting untouched.
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("CLIPROMPTUPDATE: CLI prompt update phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClipromptupdateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLIPROMPTUPDATE: đã hủy.");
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
        // EnsureDefaults runs before the flag and message, so FormatRecorded reports the repaired
        // value if the stored one was out of range.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ClipromptupdateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunClipromptupdate(CommandContext ctx) =>
        RunClipromptupdate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunClipromptupdate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CLIPROMPTUPDATE: CLI prompt update phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClipromptupdateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ClipromptupdateCount))
            settings.ClipromptupdateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ClipromptupdateCount))
            return DefaultCount;
        return settings.ClipromptupdateCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first, and the current culture only if that fails. A value
        // that parses but is out of range, such as "2", still returns false, with count left at 2.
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
        return $"CLIPROMPTUPDATE hiện tại: count={count}, lastRun={(settings.ClipromptupdateLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"CLIPROMPTUPDATE = {count}.";
    }
}
