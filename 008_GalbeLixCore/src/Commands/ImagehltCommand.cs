/*
 * Keeps the IMAGEHLT integer setting in the range 0–1, together with a last-run flag. Reads go
 * through ResolveCount, which substitutes the default for an out-of-range stored value without
 * writing it, while EnsureDefaults writes that default back. A valid typed value is stored and
 * passed to Finish, which repairs the setting, sets the last-run flag, reports and redraws. Enter
 * only reports the value and completes, so it never sets the flag.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// IMAGEHLT — biến hệ thống làm nổi ảnh (giá trị 0..1).
/// </summary>
public sealed class ImagehltCommand : CadCommandBase
{
    /// <summary>
    /// The default is used whenever the stored count falls outside MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 1;
    /// <summary>
    /// MinCount and MaxCount are inclusive bounds checked by IsValidCount.
    /// </summary>
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "IMAGEHLT";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so an invalid stored count appears as the default
        // without being changed.
        var c = ResolveCount(ctx.Settings);
        Prompt = $"IMAGEHLT (làm nổi ảnh 0–1) <{c}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Empty input reports the current value, just as Enter does.
        if (input.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(input, out var value))
        {
            ctx.Msg("IMAGEHLT: làm nổi ảnh phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // The value has already been validated, so the EnsureDefaults call inside Finish leaves it
        // unchanged.
        ctx.Settings.ImagehltCount = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("IMAGEHLT: đã hủy.");
        // The cancel message is printed before the base cancellation runs.
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also repairs an invalid stored count as a side effect.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Only Finish sets this flag; ReportCurrent and Enter leave it as it is.
        ctx.Settings.ImagehltLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunImagehlt(CommandContext ctx)
        => RunImagehlt(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunImagehlt(int count, CommandContext ctx)
    {
        // An out-of-range count returns Continue and leaves the settings untouched.
        if (!IsValidCount(count))
        {
            ctx.Msg("IMAGEHLT: làm nổi ảnh phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ImagehltCount = count;
        return Finish(ctx);
    }

    /// <summary>Khôi phục mặc định khi giá trị không hợp lệ.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ImagehltCount))
            settings.ImagehltCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.ImagehltCount) ? settings.ImagehltCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // The invariant culture is tried first, then the current culture.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // Text that parses but lies out of range, such as "2", returns false with count still
        // holding 2.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// The count shown is the resolved one, so an invalid stored value appears as the default.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"IMAGEHLT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ImagehltLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"IMAGEHLT = {ResolveCount(settings)}.";
}
