/*
 * Reads and sets a drafting setting that turns polyline frame display off (0) or on (1). Start
 * shows the current value as the prompt default, and pressing Enter reports it unchanged and
 * completes. Typed input is either a name such as Off or Yes or an integer, and it must fall in
 * the 0–1 range. Invalid input prints a usage message and keeps the command waiting. A valid value
 * is stored and marks the setting as having run, then the view is redrawn.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SPLFRAME — control display of polyline frames (0=Off, 1=On).
/// </summary>
public sealed class SplframeCommand : CadCommandBase
{
    public override string Name => "SPLFRAME";

    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads the setting, so an out-of-range stored value shows as 0 here
        // without being changed.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"SPLFRAME (0=Off, 1=On) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Empty or whitespace input behaves like pressing Enter, leaving the setting as it is.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("SPLFRAME: dùng 0 (Off) hoặc 1 (On).");
            // Continue keeps the command active so the user can retry instead of ending the
            // command.
            return CommandResult.Continue;
        }
        return SetSplframe(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SPLFRAME: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A stored value outside 0–1 is rewritten to 0 here, so reporting can change settings; a
        // stored 5 becomes 0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set on each successful store, even when the value is unchanged.
        ctx.Settings.SplframeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetSplframe(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SPLFRAME: dùng 0 (Off) hoặc 1 (On).");
            return CommandResult.Continue;
        }

        ctx.Settings.SplframeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-applies the current value, which normalises an invalid stored value to 0, marks lastRun
    /// and redraws.
    /// </summary>
    public static CommandResult RunSplframe(CommandContext ctx) =>
        RunSplframe(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSplframe(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SPLFRAME: dùng 0 (Off) hoặc 1 (On).");
            return CommandResult.Continue;
        }

        ctx.Settings.SplframeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SplframeCount))
            settings.SplframeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SplframeCount))
            return DefaultCount;
        return settings.SplframeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Names are tried before numbers, and integers are tried with the invariant culture and
        // then the current one; "yes" gives 1, and " 0 " gives 0.
        if (TryParseFrameName(trimmed, out count))
            return true;

        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // A well-formed integer outside the range, such as "2", still fails, so OnText shows the
        // usage message.
        return IsValidCount(count);
    }

    public static bool TryParseFrameName(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // All name matches ignore case, so "off", "HIDE" and "n" all give 0.
        if (t.Equals("Off", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Hide", StringComparison.OrdinalIgnoreCase)
            || t.Equals("No", StringComparison.OrdinalIgnoreCase)
            || t.Equals("N", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }
        if (t.Equals("On", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Display", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Yes", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Y", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }
        return false;
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// The numeric fallback only shows when an out-of-range value is passed directly, because the
    /// formatters here resolve the value first.
    /// </summary>
    public static string CountToLabel(int count) => count switch
    {
        0 => "Off",
        1 => "On",
        _ => count.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatCount(int count) => count switch
    {
        0 => "0 (Off)",
        1 => "1 (On)",
        _ => count.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// With the setting at 1 and no run yet, the text ends "count=1 (On), lastRun=false".
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"SPLFRAME hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.SplframeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        "SPLFRAME = " + FormatCount(ResolveCount(settings)) + ".";
}
