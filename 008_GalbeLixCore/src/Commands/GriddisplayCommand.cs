/*
 * Holds the GRIDDISPLAY value, an integer kept in 0–3, in the shared drafting settings. Typed text
 * is parsed and range-checked by TryParseCount and then stored. Finish then repairs any invalid
 * stored value, sets GriddisplayLastRun, echoes and redraws. Empty input or Enter only reports the
 * current state and completes without setting the last-run flag. ResolveCount reads the value with
 * a fallback to DefaultCount and never writes, while EnsureDefaults writes that fallback back into
 * settings. The static Run overloads let other code apply a value through the same checks without
 * the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Đặt <c>GRIDDISPLAY</c> (hiển thị lưới 0–3).</summary>
public sealed class GriddisplayCommand : CadCommandBase
{
    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "GRIDDISPLAY";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"GRIDDISPLAY (hiển thị lưới 0–3) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it reports the current value just like Enter.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GRIDDISPLAY: hiển thị lưới phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.GriddisplayCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIDDISPLAY: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Because EnsureDefaults runs first, a report can change settings: a stored 7 is replaced by 2
    /// before it is shown.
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
        ctx.Settings.GriddisplayLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved current value, so an invalid stored value becomes DefaultCount and
    /// is recorded as a run.
    /// </summary>
    public static CommandResult RunGriddisplay(CommandContext ctx) =>
        RunGriddisplay(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunGriddisplay(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GRIDDISPLAY: hiển thị lưới phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.GriddisplayCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GriddisplayCount))
        {
            settings.GriddisplayCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.GriddisplayCount)
            ? settings.GriddisplayCount
            : DefaultCount;
    }

    /// <summary>
    /// Parses with the invariant culture, then the current culture, and only then checks 0–3; "4"
    /// parses but returns false, so OnText shows the range message.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"GRIDDISPLAY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GriddisplayLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"GRIDDISPLAY = {ResolveCount(settings)}.";
    }
}
