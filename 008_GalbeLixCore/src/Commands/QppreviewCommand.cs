/*
 * Holds and reports the Quick Properties preview setting as an integer 0 or 1 in
 * DraftingSettings.QppreviewCount. Typed digits are parsed, range-checked, written, and then
 * Finish marks QppreviewLastRun. Enter or blank text only reports. Here the default is 1, so any
 * stored value outside the range reads as 1, and EnsureDefaults writes 1 back.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>QPPREVIEW — điều khiển xem trước Quick Properties (0-1).</summary>
public sealed class QppreviewCommand : CadCommandBase
{
    public override string Name => "QPPREVIEW";

    /// <summary>
    /// The default here is 1, unlike the other Quick Properties commands, so invalid stored values
    /// read as preview on.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"QPPREVIEW (xem trước Quick Properties 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Reports the current value and completes without writing anything.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Only numbers are accepted here, with no ON or OFF keywords; "3" parses but fails the
        // range check and the command waits.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("QPPREVIEW: xem trước Quick Properties phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.QppreviewCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("QPPREVIEW: đã hủy.");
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
        EnsureDefaults(ctx.Settings);
        ctx.Settings.QppreviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, so an out-of-range stored count becomes 1 and is marked as
    /// run.
    /// </summary>
    public static CommandResult RunQppreview(CommandContext ctx)
        => RunQppreview(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunQppreview(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("QPPREVIEW: xem trước Quick Properties phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.QppreviewCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.QppreviewCount))
            settings.QppreviewCount = DefaultCount;
    }

    /// <summary>
    /// Returns the fallback without changing settings; only EnsureDefaults writes it back.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.QppreviewCount))
            return DefaultCount;

        return settings.QppreviewCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The invariant culture is tried first, and the current culture only when that parse
        // fails; the parsed value must still lie in 0..1.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"QPPREVIEW hiện tại: count={ResolveCount(settings)}, lastRun={(settings.QppreviewLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"QPPREVIEW = {ResolveCount(settings)}.";
}
