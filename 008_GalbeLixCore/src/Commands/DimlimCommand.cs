/*
 * Stores the DIMLIM flag as an integer in DraftingSettings.DimlimCount, limited to MinCount
 * through MaxCount (0 or 1). Typed text is parsed with the invariant culture and then the current
 * culture, then range-checked; a bad value leaves the prompt open. Reads go through ResolveCount,
 * which shows an out-of-range stored value as DefaultCount without changing it. EnsureDefaults,
 * called by ReportCurrent and Finish, writes that default back. Finish also sets DimlimLastRun and
 * redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD-style <c>DIMLIM</c> dimension text limits.
/// </summary>
public sealed class DimlimCommand : CadCommandBase
{
    public override string Name => "DIMLIM";

    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"DIMLIM (giới hạn kích thước 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);
        // TryParseCount returns false both for non-numeric text and for out-of-range numbers such
        // as "2", so one message covers both.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("DIMLIM: giới hạn kích thước phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimlimCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMLIM: đã hủy.");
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
        ctx.Settings.DimlimLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Headless test entry.</summary>
    public static CommandResult RunDimlim(CommandContext ctx)
    {
        // With no count given, this re-applies the current resolved count, which still marks the
        // command as run.
        return RunDimlim(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunDimlim(int count, CommandContext ctx)
    {
        // Callers passing a count directly get the same range check as typed input.
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMLIM: giới hạn kích thước phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimlimCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Repairs a stored value outside 0–1, for example 5 becomes 0, so later reads see a valid
        // count.
        if (!IsValidCount(settings.DimlimCount))
            settings.DimlimCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.DimlimCount) ? settings.DimlimCount : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string t = input.Trim();
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        // Parsing can succeed but still return false here, because the range is checked after the
        // number is read.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"DIMLIM hiện tại: count={ResolveCount(settings)}, " +
               $"lastRun={(settings.DimlimLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"DIMLIM = {ResolveCount(settings)}.";
    }
}
