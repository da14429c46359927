/*
 * Handles the ZOOMPERCENT command, which stores an integer from 1 to 20000 in
 * DraftingSettings.ZoompercentCount. Start shows the resolved value in the prompt. Typed text goes
 * through TryParseCount, and a valid value is stored before Finish sets ZoompercentLastRun, prints
 * it and asks for a redraw. Empty input only reports the status, and the static Run overloads
 * apply the same range check without prompting.
 */
namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Drafting;

/// <summary>
/// ZOOMPERCENT nhap-only: phan tram zoom.
/// </summary>
public sealed class ZoompercentCommand : CadCommandBase
{
    /// <summary>
    /// Default 100 within an inclusive range of 1 to 20000. A stored 0 or negative value resolves
    /// to 100.
    /// </summary>
    public const int DefaultCount = 100;
    public const int MinCount = 1;
    public const int MaxCount = 20000;

    public override string Name => "ZOOMPERCENT";

    public override void Start(CommandContext ctx)
    {
        int def = ResolveCount(ctx.Settings);
        Prompt =
            $"ZOOMPERCENT (phần trăm zoom {MinCount}-{MaxCount}) <{def}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Input such as '0', '20001' or '-5' ends here with the setting unchanged and a Continue
        // result.
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg(
                $"ZOOMPERCENT: phần trăm zoom phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ZoompercentCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ZOOMPERCENT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs before the message, so an invalid stored value is written back as 100.
    /// ZoompercentLastRun is set even when the value did not change.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ZoompercentLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunZoompercent(CommandContext ctx)
        => RunZoompercent(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunZoompercent(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg(
                $"ZOOMPERCENT: phần trăm zoom phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ZoompercentCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ZoompercentCount))
            settings.ZoompercentCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.ZoompercentCount)
            ? settings.ZoompercentCount
            : DefaultCount;

    /// <summary>
    /// Tries the invariant culture first, the current culture second, then the range check. '20000'
    /// passes and '20,000' fails to parse. '99999999999' overflows int, so both parses fail and the
    /// method returns false with count at 0.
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
        => $"ZOOMPERCENT hiện tại: count={ResolveCount(settings)}, "
            + $"lastRun={(settings.ZoompercentLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"ZOOMPERCENT = {ResolveCount(settings)}.";
}
