/*
 * Handles the ZOOMFACTOR command, which stores an integer from 3 to 100 in
 * DraftingSettings.ZoomfactorCount. Start shows the resolved value in the prompt. Typed text goes
 * through TryParseCount, and a valid value is stored before Finish sets ZoomfactorLastRun, prints
 * it and asks for a redraw. Empty input only reports the status, and the static Run overloads
 * apply the same range check without prompting.
 */
namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Drafting;

/// <summary>
/// ZOOMFACTOR nhap-only: he so zoom banh xe chuot (vung ve only).
/// </summary>
public sealed class ZoomfactorCommand : CadCommandBase
{
    /// <summary>
    /// Default 60 within an inclusive range of 3 to 100. A stored 0 or 150 resolves to 60.
    /// </summary>
    public const int DefaultCount = 60;
    public const int MinCount = 3;
    public const int MaxCount = 100;

    public override string Name => "ZOOMFACTOR";

    public override void Start(CommandContext ctx)
    {
        int def = ResolveCount(ctx.Settings);
        Prompt =
            $"ZOOMFACTOR (hệ số zoom bánh xe chuột {MinCount}-{MaxCount}) <{def}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Out-of-range input such as '2' or '101' lands here, leaving ZoomfactorCount unchanged
        // and returning Continue.
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg(
                $"ZOOMFACTOR: hệ số zoom bánh xe chuột phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ZoomfactorCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ZOOMFACTOR: đã hủy.");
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
        // EnsureDefaults runs before the message, so an invalid stored value is written back as
        // 60. ZoomfactorLastRun is set even when the value did not change.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ZoomfactorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunZoomfactor(CommandContext ctx)
        => RunZoomfactor(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunZoomfactor(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg(
                $"ZOOMFACTOR: hệ số zoom bánh xe chuột phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ZoomfactorCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ZoomfactorCount))
            settings.ZoomfactorCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.ZoomfactorCount)
            ? settings.ZoomfactorCount
            : DefaultCount;

    /// <summary>
    /// Parses in the invariant culture, then the current culture, then applies the 3–100 range. '
    /// 60 ' gives 60. '60.5' and '1,000' fail to parse because NumberStyles.Integer allows no
    /// decimal or group separators. '2' parses but returns false with count left at 2.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string maybe = input.Trim();
        if (!int.TryParse(maybe, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(
                maybe,
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"ZOOMFACTOR hiện tại: count={ResolveCount(settings)}, "
            + $"lastRun={(settings.ZoomfactorLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"ZOOMFACTOR = {ResolveCount(settings)} (vùng vẽ dùng).";
}
