/*
 * Keeps PlquietCount, limited to 0 or 1, in DraftingSettings. Reading goes through ResolveCount,
 * which treats any stored value outside 0–1 as 0 without changing the setting. Reporting and
 * finishing first call EnsureDefaults, which repairs the stored value itself. Typed input must
 * pass TryParseCount before it is stored. Finish then sets PlquietLastRun, echoes the count and
 * redraws, and RunPlquiet offers the same path to code that already has an int.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLQUIET — tham số số học giới hạn 0–1.
/// </summary>
public sealed class PlquietCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PLQUIET";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        Prompt = $"PLQUIET (im lặng plot 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Both a non-number and a number such as "2" or "-1" are refused here, and Continue leaves
        // the prompt waiting.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("PLQUIET: im lặng plot phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PlquietCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PLQUIET: đã hủy.");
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
        ctx.Settings.PlquietLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Writing the resolved count back normalizes the setting: a stored 4 becomes 0 and is recorded
    /// as a completed run.
    /// </summary>
    public static CommandResult RunPlquiet(CommandContext ctx)
        => RunPlquiet(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPlquiet(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PLQUIET: im lặng plot phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PlquietCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Unlike ResolveCount, this changes the settings object, so a stored 3 is replaced by 0 before
    /// any report is printed.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PlquietCount))
            settings.PlquietCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PlquietCount))
            return DefaultCount;
        return settings.PlquietCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // A second parse in the current culture is tried only when the invariant parse fails.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Range is checked after parsing, so "1" passes while "5" parses and then fails.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"PLQUIET hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PlquietLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PLQUIET = {ResolveCount(settings)}.";
}
