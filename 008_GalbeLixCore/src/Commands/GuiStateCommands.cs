/*
 * Each of the three commands here keeps one integer setting in the 0–1 range (default 1) and a
 * last-run flag on the shared DraftingSettings. Start shows a prompt with the resolved value and
 * prints the status. Enter or blank text only reports the current value. Valid typed text is
 * stored and then goes through Finish, which repairs defaults, sets the last-run flag, reports the
 * value and redraws. The static Run overloads apply a value through the same validation and Finish
 * path without prompting. The three classes are identical except for which pair of settings
 * properties they read and write.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>RIBBONICONRESIZE: đổi kích thước icon ribbon. Nhận 0–1 (<c>0</c> = nhỏ, <c>1</c> = lớn).</summary>
public sealed class RibboniconresizeCommand : CadCommandBase
{
    /// <summary>
    /// Fallback whenever the stored value is outside MinCount..MaxCount. For example, a stored 5
    /// resolves to 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "RIBBONICONRESIZE";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads settings, so an invalid stored value shows here as the default
        // but is not written back yet.
        var resolved = ResolveCount(ctx.Settings);
        Prompt = $"RIBBONICONRESIZE (đổi kích thước icon ribbon {MinCount}-{MaxCount}) <{resolved}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter completes without taking a new value. Its only write is EnsureDefaults repairing an
    /// out-of-range stored value.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty, and whitespace-only input trims to empty, so both behave like
        // a bare Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        // A parse failure and an out-of-range number give the same message. Continue keeps the
        // command open so the user can type again.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"RIBBONICONRESIZE: đổi kích thước icon ribbon phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // The count has already passed IsValidCount, so the EnsureDefaults call inside Finish
        // leaves it unchanged.
        ctx.Settings.RibboniconresizeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RIBBONICONRESIZE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Writes the default back, so even a report-only run leaves a valid stored value.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on every completion through Finish. Nothing in this class sets it back to false.
        ctx.Settings.RibboniconresizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunRibboniconresize(CommandContext ctx)
    {
        // Re-applies the current value, or the default if the stored one is invalid, so validation
        // always passes and LastRun gets set.
        var count = ResolveCount(ctx.Settings);
        return RunRibboniconresize(count, ctx);
    }

    public static CommandResult RunRibboniconresize(int count, CommandContext ctx)
    {
        // Unlike OnText, an invalid count here leaves settings untouched and returns Continue to
        // the caller instead of re-prompting.
        if (!IsValidCount(count))
        {
            ctx.Msg($"RIBBONICONRESIZE: đổi kích thước icon ribbon phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.RibboniconresizeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RibboniconresizeCount))
        {
            settings.RibboniconresizeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        // For example, a stored 0 gives 0, while a stored -3 gives DefaultCount 1.
        return IsValidCount(settings.RibboniconresizeCount) ? settings.RibboniconresizeCount : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        // The out value is 0 when the method returns false for blank input.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Invariant culture is tried first and the current culture only as a fallback.
        // NumberStyles.Integer accepts a leading sign and surrounding whitespace, so "+1" parses
        // but "1.0" does not.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // For example, "2" parses, but the method returns false while count still holds 2. Callers
        // use count only on true.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        // Both bounds are inclusive, so 0 and 1 are the only accepted values.
        return count is >= MinCount and <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // Shows the resolved value, not the raw stored one, so an invalid setting prints as the
        // default.
        return $"RIBBONICONRESIZE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RibboniconresizeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"RIBBONICONRESIZE = {ResolveCount(settings)}.";
    }
}

/// <summary>RIBBONSELECTMODE: tương thích chế độ chọn của ribbon. Nhận 0–1.</summary>
public sealed class RibbonselectmodeCommand : CadCommandBase
{
    /// <summary>
    /// Same structure and rules as RibboniconresizeCommand, but it reads and writes
    /// RibbonselectmodeCount and RibbonselectmodeLastRun.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "RIBBONSELECTMODE";

    public override void Start(CommandContext ctx)
    {
        var resolved = ResolveCount(ctx.Settings);
        Prompt = $"RIBBONSELECTMODE (chế độ chọn ribbon {MinCount}-{MaxCount}) <{resolved}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            // Blank or null text only reports the value and completes.
            return OnEnter(ctx);
        }

        // "2" or "abc" is rejected here and the command stays open.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"RIBBONSELECTMODE: chế độ chọn ribbon phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.RibbonselectmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RIBBONSELECTMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs an invalid stored RibbonselectmodeCount to 1 before printing.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Marks that this command completed at least once. Only this flag appears in the status
        // line.
        ctx.Settings.RibbonselectmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunRibbonselectmode(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // The resolved value is always in range, so this overload always reaches Finish.
        return RunRibbonselectmode(count, ctx);
    }

    public static CommandResult RunRibbonselectmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"RIBBONSELECTMODE: chế độ chọn ribbon phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.RibbonselectmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RibbonselectmodeCount))
        {
            settings.RibbonselectmodeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.RibbonselectmodeCount) ? settings.RibbonselectmodeCount : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // The invariant parse runs first, with the current-culture parse as a fallback; the range
        // check follows.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"RIBBONSELECTMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RibbonselectmodeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"RIBBONSELECTMODE = {ResolveCount(settings)}.";
    }
}

/// <summary>RIBBONSTATE: trạng thái ribbon. Nhận 0–1.</summary>
public sealed class RibbonstateCommand : CadCommandBase
{
    /// <summary>
    /// Same structure and rules as the two classes above, applied to RibbonstateCount and
    /// RibbonstateLastRun.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "RIBBONSTATE";

    public override void Start(CommandContext ctx)
    {
        var resolved = ResolveCount(ctx.Settings);
        Prompt = $"RIBBONSTATE (trạng thái ribbon {MinCount}-{MaxCount}) <{resolved}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            // Blank input reports the current value without changing it.
            return OnEnter(ctx);
        }

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"RIBBONSTATE: trạng thái ribbon phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // Already validated, so Finish stores exactly this value.
        ctx.Settings.RibbonstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RIBBONSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // May write the default 1 into RibbonstateCount if the stored value is out of range.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set to true on both the typed path and the static Run path.
        ctx.Settings.RibbonstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunRibbonstate(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // Re-applies the current or default value and marks the run.
        return RunRibbonstate(count, ctx);
    }

    public static CommandResult RunRibbonstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"RIBBONSTATE: trạng thái ribbon phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.RibbonstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RibbonstateCount))
        {
            settings.RibbonstateCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        // For example, a stored 7 resolves to 1 without being written back.
        return IsValidCount(settings.RibbonstateCount) ? settings.RibbonstateCount : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // A failed invariant parse falls through to the current-culture parse before the input is
        // rejected.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"RIBBONSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RibbonstateLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"RIBBONSTATE = {ResolveCount(settings)}.";
    }
}
