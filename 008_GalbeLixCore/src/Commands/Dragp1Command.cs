/*
 * Reads an integer of at least 1 and stores it in DraftingSettings.Dragp1Count, then sets
 * Dragp1LastRun, reports the value and redraws. OnText and the RunDragp1 overloads store a valid
 * count and then call Finish. An empty line only reports the current value. Any stored value below
 * 1 is read as 10 by ResolveCount and written back as 10 by EnsureDefaults.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DRAGP1 — đặt giá trị regen percent khi kéo trong drag.
///
/// DRAGP1 là lệnh thiết lập cấu hình: không vẽ mà chỉ ghi giá trị
/// <see cref="DraftingSettings.Dragp1Count"/>.
///
/// Prompt AutoCAD:
///   DRAGP1 regen percent during drag <10>:
///
/// Ví dụ:
///   DRAGP1 10
///   Enter (giữ giá trị hiện tại)
///
/// Nhận gì:
///   - Số nguyên ≥ 1.
///   - Default: 10.
/// </summary>
public sealed class Dragp1Command : CadCommandBase
{
    /// <summary>
    /// Substituted for any stored count below 1; for example a stored 0 or -5 resolves to 10.
    /// </summary>
    public const int DefaultCount = 10;

    public override string Name => "DRAGP1";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"DRAGP1 regen percent during drag <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Null or blank input completes through ReportCurrent, so Dragp1Count is left as it is.
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("DRAGP1: phần trăm regen khi kéo phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        // There is no upper bound, so input such as 500 is stored as given.
        ctx.Settings.Dragp1Count = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DRAGP1: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Runs EnsureDefaults before formatting, so the recorded text and the settings agree even when
    /// Finish is called directly with an invalid stored count.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.Dragp1LastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Because ResolveCount never returns a value below 1, this overload always stores a valid
    /// count and returns Completed.
    /// </summary>
    public static CommandResult RunDragp1(CommandContext ctx)
        => RunDragp1(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDragp1(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DRAGP1: phần trăm regen khi kéo phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.Dragp1Count = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.Dragp1Count))
            settings.Dragp1Count = DefaultCount;
    }

    /// <summary>
    /// Only reads settings; EnsureDefaults is the variant that writes the default back.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.Dragp1Count)) return DefaultCount;
        return settings.Dragp1Count;
    }

    /// <summary>
    /// Parse a dragp1 token into an integer. Accepts invariant and current-culture input.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string t = input.Trim();
        // Invariant culture is tried first, then current culture. Integer style rejects decimals
        // such as "2.5", and "0" or "-3" parse but fail IsValidCount, so both return false.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    /// <summary>
    /// Valid dragp1 count: integer ≥ 1.
    /// </summary>
    public static bool IsValidCount(int count)
        => count >= 1;

    public static string FormatStatus(DraftingSettings settings)
        => $"DRAGP1 hiện tại: count={ResolveCount(settings)}" +
           $", lastRun={(settings.Dragp1LastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DRAGP1 = {ResolveCount(settings)}.";
}
