/*
 * Keeps an integer setting limited to MinCount..MaxCount and reports it. Text is parsed by
 * TryParseCount, stored in DraftingSettings.ActrecorderstateCount and confirmed by Finish, which
 * also marks the last run; Enter only reports the status. It accepts numbers only, not ON or OFF,
 * and reads or changes no recorder state.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Port of AutoCAD ACTRECORDERSTATE — keeps a 0–1 setting and reports it.
/// </summary>
/// <example>
/// <code language="text">ACTRECORDERSTATE</code>
/// Prompt: "ACTRECORDERSTATE (actrecorderstate 0-1) &lt;0&gt;:"
/// <code language="text">actrecorderstate 1</code>
/// Prints: "ACTRECORDERSTATE = 1.".
/// </example>
public sealed class ActrecorderstateCommand : CadCommandBase
{
    /// <summary>
    /// DefaultCount is used whenever the stored count falls outside MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "ACTRECORDERSTATE";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        // The default shown in the prompt is the resolved count, so an out-of-range stored value
        // displays as 0.
        Prompt = $"ACTRECORDERSTATE (actrecorderstate 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        // Both non-numeric text and numbers outside 0..1 print the range message and keep the
        // prompt open.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("ACTRECORDERSTATE: actrecorderstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // TryParseCount has already checked the range, so the value can be stored directly without
        // going through RunActrecorderstate.
        ctx.Settings.ActrecorderstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACTRECORDERSTATE: đã hủy.");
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
        ctx.Settings.ActrecorderstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved stored count, which marks the last run and prints it again.
    /// </summary>
    public static CommandResult RunActrecorderstate(CommandContext ctx)
    {
        return RunActrecorderstate(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>
    /// Range-checks the count itself, so callers outside OnText can pass any integer.
    /// </summary>
    public static CommandResult RunActrecorderstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ACTRECORDERSTATE: actrecorderstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ActrecorderstateCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the default back into the settings when the stored count is out of range;
    /// ResolveCount leaves the settings untouched.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ActrecorderstateCount))
            settings.ActrecorderstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ActrecorderstateCount))
            return DefaultCount;
        return settings.ActrecorderstateCount;
    }

    /// <summary>
    /// Tries the invariant culture and then the current one, then applies the range check. Example:
    /// "+1" gives 1 and true, "2" parses but returns false, and "on" fails to parse.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string text = input.Trim();
        bool parsed = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            || int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count);
        if (!parsed)
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Shows the resolved count, so an invalid stored value appears as 0.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
    {
        return $"ACTRECORDERSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ActrecorderstateLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"ACTRECORDERSTATE = {ResolveCount(settings)}.";
    }
}
