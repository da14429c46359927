/*
 * Runs an interactive command for the session value ctx.Settings.MaxhatchCount, which must be a
 * non-negative integer with no upper limit. Typed text is parsed by TryParseCount and passed to
 * SetMaxhatch, which checks it again, stores it and calls Finish. Enter or blank text only
 * reports. ResolveCount swaps in 10000 for a negative stored value without writing it, while
 * EnsureDefaults, called by ReportCurrent and Finish, writes the default back.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Drafting — MAXHATCH (giới hạn số đối tượng hatch tối đa, số nguyên ≥ 0, mặc định 10000), lưu theo phiên.
/// </summary>
public sealed class MaxhatchCommand : CadCommandBase
{
    public const int DefaultCount = 10000;
    public const int MinCount = 0;

    public override string Name => "MAXHATCH";

    public override void Start(CommandContext ctx)
    {
        // A stored -5 is shown as <10000> here but stays -5 in settings until ReportCurrent or
        // Finish repairs it.
        int count = ResolveCount(ctx.Settings);
        Prompt = $"MAXHATCH (giới hạn số hatch ≥ 0) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // Both parse failures and negative numbers end here with Continue, so the command keeps
        // waiting for input.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("MAXHATCH: giới hạn số hatch phải là số nguyên ≥ 0.");
            return CommandResult.Continue;
        }

        return SetMaxhatch(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MAXHATCH: đã hủy.");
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
        ctx.Settings.MaxhatchLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Because it checks the range itself, callers can pass an unchecked value. An invalid count
    /// leaves settings untouched and returns Continue.
    /// </summary>
    public static CommandResult SetMaxhatch(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MAXHATCH: giới hạn số hatch phải là số nguyên ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.MaxhatchCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// With a stored -5, ResolveCount yields 10000, which passes validation and is stored before
    /// Finish.
    /// </summary>
    public static CommandResult RunMaxhatch(CommandContext ctx)
        => RunMaxhatch(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMaxhatch(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MAXHATCH: giới hạn số hatch phải là số nguyên ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.MaxhatchCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MaxhatchCount))
        {
            settings.MaxhatchCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MaxhatchCount))
        {
            return DefaultCount;
        }

        return settings.MaxhatchCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // The invariant culture is tried before the current one. NumberStyles.Integer accepts a
        // sign and surrounding white space but not "10,000", and numbers outside int range fail to
        // parse.
        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Only the lower bound is checked, so every int from 0 to int.MaxValue is valid.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"MAXHATCH hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MaxhatchLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MAXHATCH = {ResolveCount(settings)}.";
}
