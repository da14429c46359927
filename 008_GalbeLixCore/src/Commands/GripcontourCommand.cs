/*
 * Holds the GRIPCONTOUR color index in the shared drafting settings, valid from 0 to 255 with 251
 * as the fallback. OnText parses and range-checks through TryParseCount and stores the value.
 * Finish then runs EnsureDefaults, sets GripcontourLastRun, echoes and redraws. Blank input, null
 * text or Enter only reports the current state and completes without marking a run. Only plain
 * integers are accepted here, not color names.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Đặt <c>GRIPCONTOUR</c> (màu viền grip, ACI 0–255).</summary>
public sealed class GripcontourCommand : CadCommandBase
{
    public const int DefaultCount = 251;
    public const int MinCount = 0;
    public const int MaxCount = 255;

    public override string Name => "GRIPCONTOUR";

    public override void Start(CommandContext ctx)
    {
        // Shows the resolved value as the prompt default: a stored 300 appears as 251, while
        // settings keep 300 until EnsureDefaults runs.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"GRIPCONTOUR (màu viền grip ACI 0-255) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GRIPCONTOUR: chỉ số màu viền grip phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }

        // The count is already known to be in 0–255 here, so EnsureDefaults in Finish leaves it as
        // typed.
        ctx.Settings.GripcontourCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIPCONTOUR: đã hủy.");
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
        ctx.Settings.GripcontourLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current value through the same range check. An invalid stored value is first
    /// resolved to 251, so this path always completes.
    /// </summary>
    public static CommandResult RunGripcontour(CommandContext ctx) =>
        RunGripcontour(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunGripcontour(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GRIPCONTOUR: chỉ số màu viền grip phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripcontourCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GripcontourCount))
        {
            settings.GripcontourCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.GripcontourCount)
            ? settings.GripcontourCount
            : DefaultCount;
    }

    /// <summary>
    /// Returns false for blank text, for non-integers such as "12.5" and for integers outside 0–255
    /// such as 256; count then holds the parsed value or 0, and callers ignore it.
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
        return $"GRIPCONTOUR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GripcontourLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"GRIPCONTOUR = {ResolveCount(settings)}.";
    }
}
