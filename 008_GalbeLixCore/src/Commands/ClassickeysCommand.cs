/*
 * Keeps an integer count limited to MinCount through MaxCount, which is 0 to 1, in
 * DraftingSettings.ClassickeysCount. Start prompts with the resolved count and prints its status,
 * and Enter only reports it. Typed text must parse as an integer inside that range, and is then
 * stored and passed to Finish, which repairs defaults, sets ClassickeysLastRun, prints the count
 * and redraws. Out-of-range stored counts are read as DefaultCount and are written back by
 * EnsureDefaults on the report and finish paths.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLASSICKEYS: classic accelerator key enabled count (0–1).
/// </summary>
public sealed class ClassickeysCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored count falls outside MinCount to MaxCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    /// <summary>
    /// IsValidCount compares against these bounds, so changing them changes what the parser and the
    /// Run overloads accept.
    /// </summary>
    public const int MaxCount = 1;

    public override string Name => "CLASSICKEYS";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // The prompt shows the resolved count, so an out-of-range stored value appears as 0.
        Prompt = $"CLASSICKEYS (phím tắt cổ điển 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty. Blank input reports the count and completes unchanged.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // TryParseCount already includes the range test, so a success here is always 0 or 1.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"CLASSICKEYS: phím tắt cổ điển phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClassickeysCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLASSICKEYS: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Shared success step. It marks LastRun true even when the count is unchanged.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ClassickeysLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved count. A corrupt stored value ends up as 0.
    /// </summary>
    public static CommandResult RunClassickeys(CommandContext ctx)
    {
        return RunClassickeys(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>
    /// Range is checked before writing. Out-of-range values return Continue with settings
    /// unchanged.
    /// </summary>
    public static CommandResult RunClassickeys(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CLASSICKEYS: phím tắt cổ điển phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClassickeysCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Touches settings only when the stored count is out of range.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ClassickeysCount))
            settings.ClassickeysCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ClassickeysCount))
            return DefaultCount;

        return settings.ClassickeysCount;
    }

    /// <summary>
    /// Invariant integer parsing is tried first, then the current culture. Example: "1" gives true,
    /// "2" parses but returns false on the range test, and "abc" fails both parses.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        // Both bounds are inclusive: 0 and 1 pass, while -1 and 2 fail.
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"CLASSICKEYS hiện tại: count={count}, lastRun={(settings.ClassickeysLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"CLASSICKEYS = {count}.";
    }
}
