/*
 * Records the CONSTRAINTBARDISPLAY mode, an integer from 0 to 3, in
 * DraftingSettings.ConstraintbardisplayCount. Nothing here changes the document; only the setting,
 * the last-run flag and a redraw are affected. Prompt input is parsed by TryParseCount and then
 * passed to Finish, and the static RunConstraintbardisplay overloads reach Finish with a checked
 * value. EnsureDefaults writes DefaultCount over any stored value outside 0–3, while ResolveCount
 * substitutes it only for display.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Chế độ hiển thị thanh ràng buộc trên canvas (CONSTRAINTBARDISPLAY 0–3).</summary>
public sealed class ConstraintbardisplayCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định.</summary>
    public const int DefaultCount = 1;

    /// <summary>Số đếm tối thiểu.</summary>
    public const int MinCount = 0;

    /// <summary>Số đếm tối đa.</summary>
    public const int MaxCount = 3;

    public override string Name => "CONSTRAINTBARDISPLAY";

    public override void Start(CommandContext ctx)
    {
        // A stored value outside 0–3 appears as the default 1 in the prompt, without altering the
        // setting.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CONSTRAINTBARDISPLAY (constraint bar display 0-3) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        // Range failures and non-numeric text get the same message. For example, "3" is accepted
        // and "4" parses but is rejected.
        if (!TryParseCount(normalized, out var count))
        {
            ctx.Msg("CONSTRAINTBARDISPLAY: constraint bar display phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.ConstraintbardisplayCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CONSTRAINTBARDISPLAY: đã hủy.");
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
        ctx.Settings.ConstraintbardisplayLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, which is always in range, so this overload always reaches
    /// Finish and marks the command as run.
    /// </summary>
    public static CommandResult RunConstraintbardisplay(CommandContext ctx) =>
        RunConstraintbardisplay(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunConstraintbardisplay(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CONSTRAINTBARDISPLAY: constraint bar display phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.ConstraintbardisplayCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ConstraintbardisplayCount))
            settings.ConstraintbardisplayCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ConstraintbardisplayCount))
            return DefaultCount;
        return settings.ConstraintbardisplayCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // Parsing tries invariant culture and then the current culture. Leading signs and
        // surrounding spaces are allowed, so "+2" is read as 2.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>
    /// Bounds are inclusive: 0 and 3 pass, while -1 and 4 fail.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CONSTRAINTBARDISPLAY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ConstraintbardisplayLastRun ? "true" : "false")}";

    /// <summary>
    /// Uses ResolveCount, but Finish has already called EnsureDefaults, so the printed value
    /// matches the stored one.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"CONSTRAINTBARDISPLAY = {ResolveCount(settings)}.";
}
