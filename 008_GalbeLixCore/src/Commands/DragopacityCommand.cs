/*
 * Reads an integer from the command line, checks it against 0..100 and stores it in
 * DraftingSettings.DragopacityCount, then sets DragopacityLastRun, prints the recorded value and
 * redraws. OnText and both RunDragopacity overloads store a valid count and then call Finish. An
 * empty entry goes to ReportCurrent, which prints the status without setting LastRun. ResolveCount
 * only reads, returning 50 for an out-of-range stored count, while EnsureDefaults writes that 50
 * back into settings.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DRAGOPACITY — đặt opacity (độ trong suốt) cho drag curve (0-100).
///
/// DRAGOPACITY là lệnh thiết lập cấu hình: không vẽ mà chỉ ghi giá trị
/// <see cref="DraftingSettings.DragopacityCount"/>.
///
/// Prompt AutoCAD:
///   DRAGOPACITY (dragopacity 0-100) <50>:
///
/// Ví dụ:
///   DRAGOPACITY
///   0
///   50
///   100
///
/// Nhận gì:
///   - Số nguyên 0-100.
///   - Không có hỗ trợ decimal value.
/// </summary>
public sealed class DragopacityCommand : CadCommandBase
{
    public const int DefaultCount = 50;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "DRAGOPACITY";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        // The bracketed default is the resolved count, so a stored 150 shows as <50> while
        // settings still hold 150.
        Prompt = $"DRAGOPACITY (dragopacity 0-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null line is treated like an empty one, so it reaches ReportCurrent and completes
        // without changing the count.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // A failed parse or an out-of-range number returns Continue, so the prompt stays open for
        // another try.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg($"DRAGOPACITY: dragopacity phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.DragopacityCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DRAGOPACITY: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Enter never sets DragopacityLastRun, but EnsureDefaults can still replace an invalid stored
    /// count with 50 before printing.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DragopacityLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the stored count. ResolveCount has already mapped invalid values to 50, so this
    /// overload always passes validation and completes.
    /// </summary>
    public static CommandResult RunDragopacity(CommandContext ctx)
        => RunDragopacity(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Here an out-of-range argument such as 101 leaves settings untouched and returns Continue.
    /// </summary>
    public static CommandResult RunDragopacity(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"DRAGOPACITY: dragopacity phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }
        ctx.Settings.DragopacityCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DragopacityCount))
            settings.DragopacityCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DragopacityCount)) return DefaultCount;
        return settings.DragopacityCount;
    }

    /// <summary>
    /// Parse a dragopacity token into an integer in range [0, 100].
    /// Accepts both invariant ("50") and current-culture input.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string t = input.Trim();
        // Invariant culture is tried first, then current culture. NumberStyles.Integer allows
        // surrounding whitespace and a leading sign but no decimal point, so "50.5" fails both,
        // "-1" parses but fails IsValidCount, and values past int range fail to parse.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    /// <summary>
    /// Valid dragopacity count: integer in range [0, 100].
    /// </summary>
    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"DRAGOPACITY hiện tại: count={ResolveCount(settings)}" +
           $", lastRun={(settings.DragopacityLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DRAGOPACITY = {ResolveCount(settings)}.";
}
