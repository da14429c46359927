/*
 * Command and helpers that keep DraftingSettings.SsmodeCount at 0 or 1, defaulting to 0. Typed
 * text goes through TryParseCount, and the RunSsmode overloads use IsValidCount. A valid value is
 * stored and then Finish repairs, flags SsmodeLastRun, reports and redraws. Start and the
 * formatters only read the resolved value, while ReportCurrent and Finish may also write the
 * default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SSMODE count (AutoCAD SSMODE; chế độ sheet set 0–1).</summary>
public sealed class SsmodeCommand : CadCommandBase
{
    /// <summary>
    /// Unlike the other 0–1 settings here, the fallback is 0, so an invalid stored value such as 7
    /// becomes 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "SSMODE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"SSMODE (chế độ sheet set 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // Text like "1.0" is not an integer under NumberStyles.Integer and is rejected here, as is
        // an in-range miss like "2".
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("SSMODE: chế độ sheet set phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SsmodeCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Prints the cancel message first, then lets the base class run its own cancel handling.
        ctx.Msg("SSMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Can write 0 into settings if the stored value is outside 0–1, even though the call is
        // only meant to report.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Marked only on Finish; reporting through Enter never sets it.
        ctx.Settings.SsmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// ResolveCount always returns 0 or 1, so validation cannot fail on this path.
    /// </summary>
    public static CommandResult RunSsmode(CommandContext ctx) => RunSsmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSsmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SSMODE: chế độ sheet set phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SsmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SsmodeCount))
        {
            settings.SsmodeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.SsmodeCount)
            ? settings.SsmodeCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // The current-culture attempt runs only after invariant parsing fails. On overflow both
        // fail and count ends as 0.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"SSMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SsmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"SSMODE = {ResolveCount(settings)}.";
}
