/*
 * Keeps CONSTRAINTBARMODE, a 0–1 integer, in DraftingSettings.ConstraintbarmodeCount and only
 * records and reports it. Unlike CONSTRAINTBAR, it does not touch the document's constraint store
 * or push any undo entry. Prompt text goes through TryParseCount into the setting and on to
 * Finish. Finish resets an invalid stored value to DefaultCount, sets ConstraintbarmodeLastRun,
 * prints the value and redraws. Callers outside the prompt use the RunConstraintbarmode overloads,
 * which validate and then share the same Finish step.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Hiện/ẩn thanh ràng buộc hình học trên canvas (CONSTRAINTBARMODE 0–1).</summary>
public sealed class ConstraintbarmodeCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định (AutoCAD: 1 = hiện thanh ràng buộc hình học).</summary>
    public const int DefaultCount = 1;

    /// <summary>Số đếm tối thiểu (AutoCAD CONSTRAINTBARMODE: 0–1).</summary>
    public const int MinCount = 0;

    /// <summary>Số đếm tối đa (AutoCAD CONSTRAINTBARMODE: 0–1).</summary>
    public const int MaxCount = 1;

    public override string Name => "CONSTRAINTBARMODE";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount leaves the settings unchanged, so the prompt default can show 1 while an
        // invalid value is still stored.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CONSTRAINTBARMODE (thanh ràng buộc 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var normalized = (text ?? "").Trim();
        // Blank or whitespace-only input is treated like Enter and just reports the current state.
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        // Only in-range digits are accepted. Keywords such as ON are not recognised here and
        // produce the error with Continue.
        if (!TryParseCount(normalized, out var count))
        {
            ctx.Msg("CONSTRAINTBARMODE: thanh ràng buộc phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ConstraintbarmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CONSTRAINTBARMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái CONSTRAINTBARMODE hiện tại (lệnh CONSTRAINTBARMODE không tham số hoặc Enter khi không chờ nhập).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ConstraintbarmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Dùng giá trị hiện tại trong <see cref="DraftingSettings.ConstraintbarmodeCount"/>.</summary>
    public static CommandResult RunConstraintbarmode(CommandContext ctx) =>
        RunConstraintbarmode(ResolveCount(ctx.Settings), ctx);

    /// <summary>Đặt CONSTRAINTBARMODE mới.</summary>
    public static CommandResult RunConstraintbarmode(int count, CommandContext ctx)
    {
        // Needed because callers can pass any integer. For example, 2 is refused and the setting
        // keeps its old value.
        if (!IsValidCount(count))
        {
            ctx.Msg("CONSTRAINTBARMODE: thanh ràng buộc phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ConstraintbarmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ConstraintbarmodeCount))
            settings.ConstraintbarmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ConstraintbarmodeCount))
            return DefaultCount;
        return settings.ConstraintbarmodeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // If the invariant parse fails, the current culture gets a second try before the input is
        // rejected.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A parsed value such as 5 stays in count even though false is returned.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CONSTRAINTBARMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ConstraintbarmodeLastRun ? "true" : "false")}";

    /// <summary>
    /// Prints the resolved value after Finish has repaired the setting, so it shows what is now
    /// stored.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"CONSTRAINTBARMODE = {ResolveCount(settings)}.";
}
