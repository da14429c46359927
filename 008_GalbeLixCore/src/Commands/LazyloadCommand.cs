/*
 * Stores LAZYLOAD, an integer from 0 to 1 that defaults to 0, in DraftingSettings and marks the
 * command as run. OnText parses and range-checks the input, writes a valid value and calls Finish,
 * which normalizes, sets LazyloadLastRun and prints the recorded value. Enter or blank input goes
 * to ReportCurrent instead. Any out-of-range stored value is read as 0 by ResolveCount and
 * overwritten with 0 by EnsureDefaults.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAZYLOAD — nhập một số nguyên từ 0-1 để ghi lại giá trị "LAZYLOAD" mới.
/// </summary>
public sealed class LazyloadCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "LAZYLOAD";

    public override void Start(CommandContext ctx)
    {
        // The shown default is the resolved value; a stored 3 is displayed as <0> but not yet
        // rewritten.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"LAZYLOAD (lazy load xref 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty, which is reported like Enter.
        string line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
        {
            return OnEnter(ctx);
        }

        // Invalid input re-prompts with Continue instead of ending the command.
        if (!TryParseCount(line, out int count))
        {
            ctx.Msg("LAZYLOAD: lazy load xref phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LazyloadCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LAZYLOAD: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // An out-of-range stored value is reset to 0 here, so even a plain report can change
        // settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LazyloadLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Passes the resolved value back through the range check and Finish, so a stored 3 becomes 0
    /// and LastRun becomes true.
    /// </summary>
    public static CommandResult RunLazyload(CommandContext ctx)
    {
        return RunLazyload(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunLazyload(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LAZYLOAD: lazy load xref phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LazyloadCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LazyloadCount))
        {
            settings.LazyloadCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LazyloadCount))
        {
            return DefaultCount;
        }

        return settings.LazyloadCount;
    }

    /// <summary>
    /// Parses with the invariant culture, falls back to the current culture, then range-checks.
    /// Example: "1" gives true and 1; "-1" parses but returns false.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"LAZYLOAD hiện tại: count={ResolveCount(settings)}, " +
               $"lastRun={(settings.LazyloadLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"LAZYLOAD = {ResolveCount(settings)}.";
    }
}
