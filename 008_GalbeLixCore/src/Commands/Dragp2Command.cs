/*
 * Reads an integer of at least 1 into DraftingSettings.Dragp2Count, then Finish sets
 * Dragp2LastRun, prints the recorded value and requests a redraw. Typed input and the RunDragp2
 * overloads validate the count before storing it. An empty entry only reports. ResolveCount reads
 * a stored value below 1 as 10 without changing it, while EnsureDefaults writes 10 back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DRAGP2 — đặt giá trị drag input sampling count.
///
/// DRAGP2 là lệnh thiết lập cấu hình: không vẽ mà chỉ ghi giá trị
/// <see cref="DraftingSettings.Dragp2Count"/>.
///
/// Prompt AutoCAD:
///   DRAGP2 drag input sampling <10>:
///
/// Ví dụ:
///   DRAGP2 10
///   Enter (giữ giá trị hiện tại)
///
/// Nhận gì:
///   - Số nguyên ≥ 1.
///   - Default: 10.
/// </summary>
public sealed class Dragp2Command : CadCommandBase
{
    public const int DefaultCount = 10;

    public override string Name => "DRAGP2";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        // The prompt default is the resolved count, so a stored 0 appears as <10>.
        Prompt = $"DRAGP2 drag input sampling <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // Unparseable or out-of-range text returns Continue, so the prompt stays active for
        // another entry.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("DRAGP2: số mẫu kéo phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.Dragp2Count = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DRAGP2: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Does not set Dragp2LastRun, but EnsureDefaults may still overwrite an invalid stored value
    /// with 10 before it is reported.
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
        ctx.Settings.Dragp2LastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunDragp2(CommandContext ctx)
        => RunDragp2(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// An argument below 1 is reported and returns Continue without touching settings. A valid one,
    /// for example 25, is stored and completes through Finish.
    /// </summary>
    public static CommandResult RunDragp2(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DRAGP2: số mẫu kéo phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.Dragp2Count = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Only counts below 1 are replaced; there is no upper limit to enforce.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.Dragp2Count))
            settings.Dragp2Count = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.Dragp2Count)) return DefaultCount;
        return settings.Dragp2Count;
    }

    /// <summary>
    /// Parse a dragp2 token into an integer. Accepts invariant and current-culture input.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string t = input.Trim();
        // Invariant culture is tried first, then current culture. Leading signs and surrounding
        // whitespace are allowed, decimals are not, and numbers outside int range fail both
        // parses.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    /// <summary>
    /// Valid dragp2 count: integer ≥ 1.
    /// </summary>
    public static bool IsValidCount(int count)
        => count >= 1;

    /// <summary>
    /// Shows the resolved count, so an invalid stored value is displayed as 10.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"DRAGP2 hiện tại: count={ResolveCount(settings)}" +
           $", lastRun={(settings.Dragp2LastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DRAGP2 = {ResolveCount(settings)}.";
}
