/*
 * Command and helpers that keep DraftingSettings.SsmautoopenCount at 0 or 1, defaulting to 1.
 * Interactive input and the RunSsmautoopen overloads share TryParseCount or IsValidCount for
 * checking. Both end in Finish, which writes back a repaired value, marks SsmautoopenLastRun,
 * prints the recorded value and redraws. Blank input or Enter just reports, after possibly
 * repairing the stored value.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SSMAUTOOPEN count (AutoCAD SSMAUTOOPEN; tự động mở SSM 0 = off, 1 = on).</summary>
public sealed class SsmautoopenCommand : CadCommandBase
{
    /// <summary>
    /// Inside MinCount..MaxCount, so every value ResolveCount returns passes IsValidCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "SSMAUTOOPEN";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        // The value in angle brackets is the resolved one, not necessarily what settings holds.
        Prompt = $"SSMAUTOOPEN (tự mở SSM 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank text is routed to OnEnter, so it completes without changing the value or the
        // lastRun flag.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseCount(t, out var n))
        {
            // Rejected input keeps the command going with Continue; SsmautoopenCount is not
            // touched.
            ctx.Msg("SSMAUTOOPEN: tự mở SSM phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SsmautoopenCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SSMAUTOOPEN: đã hủy.");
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
        // Must run before FormatRecorded so the saved value and the reported value agree when the
        // stored one was out of range.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SsmautoopenLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reapplies the resolved value; with a stored 3 this stores 1 and records it.
    /// </summary>
    public static CommandResult RunSsmautoopen(CommandContext ctx) => RunSsmautoopen(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSsmautoopen(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SSMAUTOOPEN: tự mở SSM phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SsmautoopenCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SsmautoopenCount))
        {
            settings.SsmautoopenCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.SsmautoopenCount)
            ? settings.SsmautoopenCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // "+1" and " 1 " are both accepted because NumberStyles.Integer allows a leading sign and
        // surrounding whitespace.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A successful parse still fails here for values like 2 or -1, leaving that value in
        // count.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"SSMAUTOOPEN hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SsmautoopenLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"SSMAUTOOPEN = {ResolveCount(settings)}.";
}
