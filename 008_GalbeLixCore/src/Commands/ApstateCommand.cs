/*
 * Runs the APSTATE command, which keeps an integer count between MinCount and MaxCount in the
 * drafting settings and marks the command as run. Text input goes through TryParseCount. A valid
 * count is stored and passed to Finish, which normalizes the setting, sets ApstateLastRun, echoes
 * the value and redraws. ResolveCount reads out-of-range stored values as DefaultCount, and
 * EnsureDefaults writes that default back. RunApstate gives other code the same path without the
 * prompt.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// APSTATE — persist app-store state count.
/// </summary>
public sealed class ApstateCommand : CadCommandBase
{
    /// <summary>
    /// The validation, the prompt and the error text all read these constants, so changing the
    /// bounds changes all three together.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "APSTATE";

    public override void Start(CommandContext ctx)
    {
        var cur = ResolveCount(ctx.Settings);
        Prompt = $"APSTATE (apstate {MinCount}-{MaxCount}) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text counts as empty, and empty input reports the current count like Enter.
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Only integers are accepted here, not ON/OFF keywords; "1" is stored, while "2" prints
        // the range message and keeps prompting.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg($"APSTATE: apstate phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ApstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("APSTATE: đã hủy.");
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
        // LastRun is set even when the count is unchanged.
        ctx.Settings.ApstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-runs with the resolved current count: a valid value is kept and an invalid one becomes 0.
    /// </summary>
    public static CommandResult RunApstate(CommandContext ctx)
        => RunApstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunApstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"APSTATE: apstate phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ApstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ApstateCount))
            settings.ApstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ApstateCount))
            return DefaultCount;
        return settings.ApstateCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string s = input.Trim();
        // The invariant culture is tried first, then the current culture; when the range check
        // fails, count keeps the parsed number rather than the default.
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ||
            int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return IsValidCount(count);
        }

        return false;
    }

    /// <summary>
    /// Inclusive range check, so with bounds 0 and 1 only those two values pass.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"APSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ApstateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"APSTATE = {ResolveCount(settings)}.";
}
